/*
 * Registers the XSTREAM command, which opens the plug-in's main panel and always returns success;
 * the constructor stores itself in the static Instance property.
 */
using System;
using Rhino;
using Rhino.Commands;
using System.Runtime.InteropServices;
using Rhino.UI;
using Rhino.UI.Dialogs;
using Rhino.Geometry;
using AllaRo.ui;

namespace ZalnoRex
{
    [System.Runtime.InteropServices.Guid("a90ba2a3-6708-4e2c-9eaf-cba8618a0ecf")]
    public class ZalnoRexCommand : Command
    {
        public ZalnoRexCommand()
        {
            Instance = this;
        }

        public static ZalnoRexCommand Instance { get; private set; }

        public override string EnglishName => "XSTREAM";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Rhino.UI.Panels.OpenPanel(MainETO.PanelId);
            return Result.Success;
        }
    }
}
