// Stand-in for Outlook: the explorer's ribbon. At start Outlook asks each add-in that implements
// IRibbonExtensibility for the explorer's ribbon XML; a button's label and state come from its attributes or
// from the callbacks it names (getLabel, getEnabled), and a click calls its onAction callback with the control.
namespace OutlookStandIn
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Xml.Linq;
    using Microsoft.Office.Core;

    public class Ribbon
    {
        public const string ExplorerRibbonId = "Microsoft.Outlook.Explorer";

        private readonly List<Tuple<object, XElement>> m_buttons = new List<Tuple<object, XElement>>();

        /// <summary>Reads the add-in's ribbon XML for the explorer, if it has one.</summary>
        public void Load(object addin)
        {
            var extensibility = addin as IRibbonExtensibility;
            // Only the explorer's ribbon ID is asked for. Outlook also calls GetCustomUI with the
            // inspectors' ribbon IDs, such as Microsoft.Outlook.Mail.Read, and this stub never
            // requests them.
            string xml = extensibility == null ? null : extensibility.GetCustomUI(ExplorerRibbonId);
            if (string.IsNullOrEmpty(xml))
            {
                return;
            }
            // Only elements named button are kept, so toggle buttons, menus and galleries are left
            // out. Callbacks other than getLabel, getEnabled and onAction, such as getVisible, are
            // never called, unlike in Office.
            foreach (var button in XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == "button"))
            {
                m_buttons.Add(Tuple.Create(addin, button));
            }
        }

        public IEnumerable<string> Ids
        {
            get { return m_buttons.Select(b => (string)b.Item2.Attribute("id")); }
        }

        public string Label(string id, object context)
        {
            return (string)Get(id, "label", "getLabel", context, "");
        }

        public bool Enabled(string id, object context)
        {
            return (bool)Get(id, "enabled", "getEnabled", context, true);
        }

        /// <summary>Calls the button's onAction callback, as a click on an enabled button does.</summary>
        public void Click(string id, object context)
        {
            if (!Enabled(id, context))
            {
                throw new InvalidOperationException("The button " + id + " is disabled.");
            }
            Call(Button(id), "onAction", context);
        }

        private object Get(string id, string attribute, string callback, object context, object byDefault)
        {
            var button = Button(id);
            var value = button.Item2.Attribute(attribute);
            if (value != null)
            {
                return byDefault is bool ? (object)bool.Parse(value.Value) : value.Value;
            }
            return button.Item2.Attribute(callback) == null ? byDefault : Call(button, callback, context);
        }

        private Tuple<object, XElement> Button(string id)
        {
            var button = m_buttons.FirstOrDefault(b => (string)b.Item2.Attribute("id") == id);
            if (button == null)
            {
                throw new ArgumentException("No ribbon button " + id + "; type ribbon.");
            }
            return button;
        }

        private static object Call(Tuple<object, XElement> button, string callback, object context)
        {
            string name = (string)button.Item2.Attribute(callback);
            var method = button.Item1.GetType().GetMethod(name, new[] { typeof(IRibbonControl) });
            if (method == null)
            {
                throw new MissingMethodException(button.Item1.GetType().FullName, name);
            }
            var control = new Control((string)button.Item2.Attribute("id"), (string)button.Item2.Attribute("tag"), context);
            try
            {
                return method.Invoke(button.Item1, new object[] { control });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        private class Control : IRibbonControl
        {
            public Control(string id, string tag, object context)
            {
                Id = id;
                Tag = tag;
                Context = context;
            }

            public string Id { get; private set; }

            public object Context { get; private set; }

            public string Tag { get; private set; }
        }
    }
}
