/*
 * Unit checks of helpers that need no web context or database: the template engine's blocks,
 * values and functions, the JSON round trip of VContexts, and how ParseSqlFile splits at GO lines.
 */
using System;
using System.IO;
using System.Linq;

using Dot.StreamObject;
using Dot.Tmpl;
using Ixlelin.Framework.Util;
using Xunit;

namespace Ixlelin.Framework.Tests
{
    public class RulesTests
    {
        [Fact]
        public void TmplManagerFillsValuesFunctionsAndStepBlocks()
        {
            TmplManager _TmplManager = TmplManager.FromString("#if step==\"one\"#1:#name##endif##if step==\"two\"#2#endif# #join(\"a\", \"b\")# #none#");
            _TmplManager.SetValue("step", "one");
            _TmplManager.SetValue("name", 5);
            _TmplManager.Functions.Add("join", _Args => String.Join("+", _Args));

            // Step one keeps the first block and fills #name# with 5, step two's block is removed,
            // join receives a and b, and #none# has no value, so it stays.
            Assert.Equal("1:5 a+b #none#", _TmplManager.Process());
        }

        [Fact]
        public void VContextsReadsBackWhatItWrites()
        {
            VContexts _Connection = new VContexts();
            _Connection.setValue("Type", "MsSqlServer");

            VContexts _CFG = new VContexts();
            _CFG.Indented = true;
            _CFG.setValue("Caption", "a \"quoted\"\nline");
            _CFG.setBoolean("debug", false);
            _CFG.setValue("NIX", _Connection);

            VContexts _Read = new VContexts(_CFG.ToString());
            _Read.Indented = true;

            // Names keep insertion order, and the boolean and the nested VContexts survive
            // reparsing into identical indented text.
            Assert.Equal(new String[] { "Caption", "debug", "NIX" }, _Read.Names);
            Assert.Equal("a \"quoted\"\nline", _Read.getValue("Caption"));
            Assert.Equal("", _Read.getValue("missing"));
            Assert.Equal(_CFG.ToString(), _Read.ToString());
        }

        [Fact]
        public void ParseSqlFileSplitsAtGoLines()
        {
            String _Path = Path.GetTempFileName();
            // A lowercase go with spaces still separates, the empty batch between two GO lines is
            // dropped, and GO inside a quoted string stays text.
            File.WriteAllText(_Path, "CREATE TABLE A (X INT)\nGO\n\n  go \nINSERT INTO A VALUES (1)\nSELECT 'GO'\n");

            Assert.Equal(new String[] { "CREATE TABLE A (X INT)", "INSERT INTO A VALUES (1)\nSELECT 'GO'" },
                ZZGeneral.ParseSqlFile(_Path).Select(_SQLText => _SQLText.Trim()));
            File.Delete(_Path);
        }
    }
}
