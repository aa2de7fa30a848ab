using System;

namespace DataAccessLibrary.Utility.Database.DataAccessUtility
{ 
	public class EnumTypeToString
	{
        internal EnumTypeToString()
		{
		}

        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static EnumTypeToString Instance { get; } = new EnumTypeToString();

        public string DoIt(Enum value)
		{
            return DoIt("", value);
		}

        public string DoIt(string prefix, Enum value)
        {
            return DoItInternal(prefix, value);
        }

        public string DoItFull(Enum value)
        {
            // Prefixes the full type name, so DayOfWeek.Monday gives "System.DayOfWeek.Monday".
            return DoIt(value.GetType().FullName + ".", value);
        }

        /// <summary>
        /// Verify that the given type is an enum and stores it's members into 
        /// an array of integers, sets are cloned (as long as the type is an enum).
        /// </summary>
        /// <param name="value"></param>
        public int[] ListEnumMembers(Type value)
        {
            // Get the members.
            string[] names = Enum.GetNames(value);
            int[] values = new int[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // The unboxing cast to int requires an int-based enum; any other underlying type
                // throws InvalidCastException.
                values[i] = (int)Enum.Parse(value, names[i]);
            }
            return values;
        }

        internal string DoItInternal(string prefix, Enum value)
        {
            // Get the members.
            string[] names = Enum.GetNames(value.GetType());
            string retVal = "";

            string wantedValue = value.ToString();
            foreach (string name in names)
            {
                if (wantedValue == name)
                    return prefix + name;
            }


            // Reached only when ToString gave no single name (digits, or "A, C" for a [Flags]
            // enum). Enum.GetNames lists names by ascending value, so the loop takes the largest
            // member that still fits, a zero member being no part. With A=1, B=2, C=4, 5 gives "C|A".
            int remainder = Convert.ToInt32(value);
            // Get the array and order it to check the value from the Higher to Lower.
            // In this way the output is composed by more items rather than one.
            int[] members = ListEnumMembers(value.GetType());
            for (int i = members.Length - 1; i >= 0; i--)
            {
                if (0 < members[i] && members[i] <= remainder)
                {
                    retVal = retVal + "|" + prefix + names[i];
                    remainder = remainder - members[i];
                }
            }

            // When no member fitted, the first name is returned.
            if (retVal=="")
            {
                return prefix + names[0];
            }
            return retVal.Substring(1);
        }
 
	}
}
