// Stand-in for SolidWorks' constants, published-interface and command interop namespaces: only the values the add-in uses.
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocNONE = 0, swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }

    public enum swDestroyNotifyType_e { swDestroyNotifyDestroy = 0 }

    public enum swSelectType_e { swSelNOTHING = 0, swSelDATUMPLANES = 4 }

    public enum swBodyType_e { swSolidBody = 0 }

    public enum swCustomInfoType_e { swCustomInfoText = 30 }
}

namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}

namespace SolidWorks.Interop.swcommands
{
    public enum swCommands_e { }
}
