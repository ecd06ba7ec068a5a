/*
 * Process fills the text given to FromString in two regex passes: conditional blocks first, then
 * value and function markers in what remains, so the markers inside a kept block are filled too.
 * Blocks do not nest, because each #if ends at the first #endif# after it. Values become text
 * through Convert.ToString, and functions are added straight to Functions. The stored text is left
 * unchanged, so Process can run again after values change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dot.Tmpl
{
    public class TmplManager
    {
        private String _Text = "";
        private Dictionary<String, Object> _Values = new Dictionary<String, Object>();

        private Dictionary<String, TmplFunction> _Functions = new Dictionary<String, TmplFunction>();
        public Dictionary<String, TmplFunction> Functions
        {
            get { return _Functions; }
        }

        public static TmplManager FromString(String text)
        {
            TmplManager _TmplManager = new TmplManager();
            _TmplManager._Text = text;
            return _TmplManager;
        }

        public void SetValue(String name, Object value)
        {
            _Values[name] = value;
        }

        private String Value(String name)
        {
            // A missing name reads as empty, so #if x==""#...#endif# keeps its block while x is
            // unset.
            return _Values.ContainsKey(name) ? Convert.ToString(_Values[name]) : "";
        }

        public String Process()
        {
            // #if name=="text"# ... #endif# : the block stays only when the value of name is text
            String _Result = Regex.Replace(_Text, "#if (\\w+)==\"([^\"]*)\"#(.*?)#endif#",
                _Match => Value(_Match.Groups[1].Value) == _Match.Groups[2].Value ? _Match.Groups[3].Value : "",
                RegexOptions.Singleline);

            // #name# is a value, #name("a", "b")# a function called with literal arguments
            return Regex.Replace(_Result, "#(\\w+)(?:\\(((?:\\s*\"[^\"]*\"\\s*,?)*)\\))?#", _Match =>
            {
                String _Name = _Match.Groups[1].Value;

                if (_Match.Groups[2].Success && _Functions.ContainsKey(_Name))
                {
                    Object[] _Args = Regex.Matches(_Match.Groups[2].Value, "\"([^\"]*)\"").Cast<Match>()
                        .Select(_Arg => (Object)_Arg.Groups[1].Value).ToArray();
                    return _Functions[_Name](_Args);
                }

                // An unknown function name falls back to a value of that name and drops the
                // arguments; with neither, the marker stays as written.
                return _Values.ContainsKey(_Name) ? Value(_Name) : _Match.Value;
            });
        }
    }
}
