/*
 * Caches method return values in session state, keyed by a string built from the calling method's
 * declaring type, its name and its argument values. A caller first asks GetCachedValueFromSession,
 * computes the value on a miss, then stores it with PutCachedValueInSession, passing the same
 * MethodBase and arguments so the keys match. ResetCachedValueFromSession clears one entry. While
 * the session flag EnableCache is false, every read misses, writes hand the value back unstored,
 * and resets do nothing.
 */
namespace DataAccessLibrary.Database.DataUtility
{
      #region Using Directives

      using System.Reflection;
      using CoreLibrary.Conversion;
      using global::DataAccessLibrary.Utility.Base.WebForms;

      #endregion

      /// <summary>
      /// Cache method values input in a HttpSessionState variable
      /// </summary>
      public class MethodCacher
      {
            #region Private Constructor

                  /// <summary>
                  /// Constructs a MethodCacher instance
                  /// </summary>
                  internal MethodCacher()
                  {
                  }

            #endregion

            #region Public Property

                  /// <summary>
                  /// Kept in session under "EnableCache", so switching it affects only callers that
                  /// read that session.
                  /// </summary>
                  public bool EnableCache
                  {
                        get { return DbConvert.Instance.ToBoolean(HttpContext.Instance.Session["EnableCache"]); }
                        set { HttpContext.Instance.Session["EnableCache"] = value; }
                  }

            #endregion

            #region Cache Methods

                  /// <summary>
                  /// Returns true with the cached value on a hit. A stored null counts as a miss,
                  /// so a method whose result is null is recomputed each time. The cast to T throws
                  /// InvalidCastException if the entry holds an incompatible type.
                  /// </summary>
                  public bool GetCachedValueFromSession<T>(MethodBase callingMethod, out T returnValue, params object [] parameterValues)
                  {
                        if (!EnableCache)
                        {
                              returnValue = default(T);
                              return false;
                        }

                        object returnValueObj = null;

                        returnValue = default(T);
                        // The key is rebuilt from the arguments on every call, so callers must
                        // pass the arguments in the same order each time.
                        if (HttpContext.Instance.Session[DumpMethodName(callingMethod, parameterValues)] != null)
                        {
                              returnValueObj = HttpContext.Instance.Session[DumpMethodName(callingMethod, parameterValues)];
                        }
                        if(returnValueObj != null)
                        {
                              returnValue = (T)returnValueObj;
                              return true;
                        }

                        return false;
                  }

                  public T PutCachedValueInSession<T>(MethodBase callingMethod, T returnValue, params object [] parameterValues)
                  {
                        if (!EnableCache)
                        {
                              return returnValue;
                        }
                        HttpContext.Instance.Session[DumpMethodName(callingMethod, parameterValues)] = returnValue;

                        return returnValue;
                  }

                  public void ResetCachedValueFromSession(MethodBase callingMethod, params object [] parameterValues)
                  {
                        if (!EnableCache)
                        {
                              return;
                        }
                        // A null entry is treated as absent by the read path, so this turns later
                        // lookups into misses.
                        HttpContext.Instance.Session[DumpMethodName(callingMethod, parameterValues)] = null;
                  }

            #endregion

            #region DumpMethodName

                  /// <summary>
                  /// Example: method Load on type A.B with arguments 5 and null gives "(5,,", the
                  /// last comma is trimmed and ")" added, yielding "A.B.Load(5,)". With no
                  /// arguments nothing is trimmed, giving "A.B.Load()". Null and an empty string
                  /// render alike, so such calls share a key.
                  /// </summary>
                  private string DumpMethodName(MethodBase callingMethod, object[] parameterValues)
                  {
                        var strParameters = "(";
                        for (var i = 0; i < parameterValues.Length; ++i)
                        {
                              strParameters = strParameters
                                              + (parameterValues[i] != null ? parameterValues[i].ToString() : "") + ",";
                        }
                        strParameters = callingMethod.DeclaringType?.FullName + "." + callingMethod.Name
                                        + strParameters.Substring(0, strParameters.Length - (parameterValues.Length > 0 ? 1 : 0)) + ")";
                        return strParameters;
                  }

            #endregion

            #region Instance

                  /// <summary>
                  /// Static initalization
                  /// </summary>
                  public static MethodCacher Instance { get; } = new MethodCacher();

            #endregion
      }
}
