/*
 * Stores named settings in an XML file under the application base folder, as <context name="...">
 * elements holding <value name="..."> children. It mirrors them into the process-wide Application
 * bag under "context-name". LoadValuesFromConfigFile fills the bag from the file and marks the
 * owner loaded. SaveIfModified updates the bag and rewrites the file only when an element changed.
 * Every call rereads the file, so no XML is kept between calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DataAccessLibrary.Model.Base.Tuples;

namespace DataAccessLibrary.Utility.Base.WebForms
{
    /// <summary>
    /// Keeps named values per context in an XML file beside the application, and in
    /// HttpContext.Application under "context-name".
    /// </summary>
    public class PropertyValueUtility
    {
        /// <summary>
        /// The owner's context name; the Application keys of its typed values and of its IsLoaded
        /// flag start with it.
        /// </summary>
        private readonly string ownerName;
        private readonly string configFileName;

        public PropertyValueUtility(string ownerName, string configFileName)
        {
            this.ownerName = ownerName;
            this.configFileName = configFileName;
        }

        public bool IsLoaded
        {
            // An unset or non-bool entry reads as false, so IsLoaded stays false until a load has
            // run in this process.
            get { return HttpContext.Instance.Application[ownerName + "-IsLoaded"] is bool loaded && loaded; }
            set { HttpContext.Instance.Application[ownerName + "-IsLoaded"] = value; }
        }

        private string FilePath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configFileName); }
        }

        private XElement LoadFile()
        {
            // A missing file is treated as an empty root, so the first save creates the file.
            return File.Exists(FilePath) ? XElement.Load(FilePath) : new XElement("values");
        }

        /// <summary>
        /// Finds the context element by name and adds an empty one when it is missing, so the
        /// result is never null. An added element reaches disk only if the root is saved
        /// afterwards.
        /// </summary>
        private static XElement Context(XElement root, string context)
        {
            XElement element = root.Elements("context").FirstOrDefault(e => (string)e.Attribute("name") == context);
            if (element == null)
            {
                element = new XElement("context", new XAttribute("name", context));
                root.Add(element);
            }
            return element;
        }

        /// <summary>
        /// Loads the values of the contexts, and the typed values of the owner's own context.
        /// </summary>
        public void LoadValuesFromConfigFile(WritableTuplet<string, Type>[] propertyValues, string[] contexts)
        {
            XElement root = LoadFile();
            foreach (string context in contexts)
            {
                foreach (XElement value in Context(root, context).Elements("value"))
                {
                    // Values of the listed contexts are stored untyped, as the element's text.
                    HttpContext.Instance.Application[context + "-" + (string)value.Attribute("name")] = value.Value;
                }
            }
            foreach (WritableTuplet<string, Type> property in propertyValues)
            {
                XElement value = Context(root, ownerName).Elements("value").FirstOrDefault(e => (string)e.Attribute("name") == property.Item1);
                if (value != null)
                {
                    // Text is converted to the declared type, so "42" with typeof(int) gives 42.
                    // Text that does not convert throws, and a name absent from the file leaves
                    // its Application entry unchanged.
                    HttpContext.Instance.Application[ownerName + "-" + property.Item1] = Convert.ChangeType(value.Value, property.Item2);
                }
            }
            IsLoaded = true;
        }

        /// <summary>
        /// Writes the values (arrays as items) of the context when one differs from the file.
        /// </summary>
        public void SaveIfModified(string context, WritableTuplet<string, string>[] values, WritableTuplet<string, System.Array>[] arrays)
        {
            XElement root = LoadFile();
            XElement contextElement = Context(root, context);
            bool modified = false;
            foreach (WritableTuplet<string, string> value in values)
            {
                // Once any value differs from the file, |= keeps modified true. The Application
                // entry is updated whether or not the value changed.
                modified |= SetValue(contextElement, value.Item1, new XElement("value", new XAttribute("name", value.Item1), value.Item2));
                HttpContext.Instance.Application[context + "-" + value.Item1] = value.Item2;
            }
            foreach (WritableTuplet<string, System.Array> array in arrays)
            {
                // An array becomes one <item> child per element, each written as its text form.
                modified |= SetValue(contextElement, array.Item1, new XElement("value", new XAttribute("name", array.Item1),
                    array.Item2.Cast<object>().Select(item => new XElement("item", item))));
                HttpContext.Instance.Application[context + "-" + array.Item1] = array.Item2;
            }
            if (modified)
            {
                // The whole file is rewritten, with the other contexts as they were read.
                root.Save(FilePath);
            }
        }

        private static bool SetValue(XElement context, string name, XElement newValue)
        {
            XElement old = context.Elements("value").FirstOrDefault(e => (string)e.Attribute("name") == name);
            // DeepEquals compares names, attributes and content, so an unchanged value causes no
            // write. A changed value replaces the old element and is appended at the end of its
            // context.
            if (old != null && XNode.DeepEquals(old, newValue))
            {
                return false;
            }
            old?.Remove();
            context.Add(newValue);
            return true;
        }
    }
}
