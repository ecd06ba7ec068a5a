/*
 * Hands out one shared, field-less XLaunchManagement, created once when the class is first used.
 */
namespace Ixlelin.Framework.Business
{
    public class XLaunchManagement
    {
        private static XLaunchManagement _Instance = new XLaunchManagement();

        public static XLaunchManagement getInstance()
        {
            return _Instance;
        }
    }
}
