/*
 * Holds a static, process-wide cache of VContexts by name; Clear drops one entry and ignores names
 * not cached.
 */
using System;
using System.Collections.Generic;

using Dot.StreamObject;

namespace Ixlelin.Framework.Business
{
    public class CFGLite
    {
        private static Dictionary<String, VContexts> _Cache = new Dictionary<String, VContexts>();

        public static void Clear(String name)
        {
            _Cache.Remove(name);
        }
    }
}
