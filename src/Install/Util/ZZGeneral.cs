/*
 * Helpers that read a request value, read a whole text file, and split a SQL script into batches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace Ixlelin.Framework.Util
{
    public class ZZGeneral
    {
        public static String XRequest(String name)
        {
            // The indexer searches the query string, form, cookies and server variables; a name
            // found in none of them gives an empty string.
            return HttpContext.Current.Request[name] ?? "";
        }

        public static StringBuilder ReadStream(String path)
        {
            return new StringBuilder(File.ReadAllText(path));
        }

        public static List<String> ParseSqlFile(String path)
        {
            List<String> _Result = new List<String>();
            StringBuilder _Batch = new StringBuilder();

            // A GO line matches regardless of case and surrounding spaces; the GO appended after
            // the last line flushes the final batch.
            foreach (String _Line in File.ReadAllLines(path).Concat(new String[] { "GO" }))
            {
                if (_Line.Trim().ToUpper() != "GO")
                {
                    _Batch.AppendLine(_Line);
                    continue;
                }

                // Batches holding only whitespace, such as the one between two adjacent GO lines,
                // are dropped.
                if (_Batch.ToString().Trim() != "")
                {
                    _Result.Add(_Batch.ToString());
                }

                _Batch = new StringBuilder();
            }

            return _Result;
        }
    }
}
