/*
 * Hands out one shared XLiveManagement holding objects by name; Clear empties that map, which
 * every caller of getInstance sees.
 */
using System;
using System.Collections.Generic;

namespace Ixlelin.Framework.Business
{
    public class XLiveManagement
    {
        private static XLiveManagement _Instance = new XLiveManagement();
        private Dictionary<String, Object> _Lives = new Dictionary<String, Object>();

        public static XLiveManagement getInstance()
        {
            return _Instance;
        }

        public void Clear()
        {
            _Lives.Clear();
        }
    }
}
