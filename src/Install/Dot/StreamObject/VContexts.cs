/*
 * Wraps a Newtonsoft JObject as a name-to-value store that round-trips through JSON text: the text
 * constructor parses, and ToString serializes, indented only when Indented is set. Values are
 * strings, booleans, or another VContexts nested as a JSON object, and Names lists them in
 * property order. getValue turns a missing or null entry into an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dot.StreamObject
{
    public class VContexts
    {
        private JObject _Values;

        private bool _Indented = false;
        public bool Indented
        {
            get { return _Indented; }
            set { _Indented = value; }
        }

        public VContexts()
        {
            _Values = new JObject();
        }

        public VContexts(String text)
        {
            _Values = JObject.Parse(text);
        }

        public IEnumerable<String> Names
        {
            get { return _Values.Properties().Select(_Property => _Property.Name); }
        }

        public String getValue(String name)
        {
            // A name holding a nested object, such as one set through the VContexts overload,
            // makes this cast throw rather than return text.
            return (String)_Values[name] ?? "";
        }

        public void setValue(String name, String value)
        {
            _Values[name] = value;
        }

        public void setValue(String name, VContexts value)
        {
            _Values[name] = value._Values;
        }

        public void setBoolean(String name, bool value)
        {
            _Values[name] = value;
        }

        public override String ToString()
        {
            return _Values.ToString(_Indented ? Formatting.Indented : Formatting.None);
        }
    }
}
