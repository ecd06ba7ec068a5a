/*
 * Hands out one shared Setting created at class load; Clear empties its name-to-string values,
 * which every caller of Instance sees.
 */
using System;
using System.Collections.Generic;

namespace Ixlelin.Framework.Business
{
    public class Setting
    {
        private static Setting _Instance = new Setting();
        private Dictionary<String, String> _Values = new Dictionary<String, String>();

        public static Setting Instance()
        {
            return _Instance;
        }

        public void Clear()
        {
            _Values.Clear();
        }
    }
}
