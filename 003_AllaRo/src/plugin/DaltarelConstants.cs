/*
 * Process-wide static settings: a software-type code from three constants (0, 1, 2), starting at 0
 * and read or set through two static methods, plus a fixed service address.
 */
namespace AllaRo.plugin
{
    public class DaltarelConstants
    {
        public static readonly int RHINO = 0;
        public static readonly int SOLIDWORKS = 1;
        public static readonly int REVIT = 2;

        private static int SOFTWARE_TYPE = RHINO;
        public static readonly string DALTAREL_CLOUD = "http://www.login-service.example/";

        public static void setSoftwareType(int type)
        {
            SOFTWARE_TYPE = type;
        }

        public static int getSoftwareType()
        {
            return SOFTWARE_TYPE;
        }
    }
}
