/*
 * Defines the CADBLOCK command, which opens a dockable palette hosting the block palette control.
 * The palette set is built on first use and kept in a static field; Terminate closes it and clears
 * the field when the extension unloads.
 */
using System;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System.Drawing;

namespace CadBlockCloud
{
    public class Plugin : IExtensionApplication
    {
        private static PaletteSet _paletteSet;

        public void Initialize() { }

        public void Terminate()
        {
            // Exceptions from Close are swallowed so the field is still cleared.
            try
            {
                _paletteSet?.Close();
            }
            catch { }
            _paletteSet = null;
        }

        [CommandMethod("CADBLOCK")]
        public void ShowPalette()
        {
            // Later runs skip construction and only reshow the existing palette, even after the
            // user closed it.
            if (_paletteSet == null)
            {
                _paletteSet = new PaletteSet("CAD 图块云",
                    new Guid("B5C8E0F1-1234-5678-9ABC-DEF012345678"));
                _paletteSet.Style = PaletteSetStyles.ShowPropertiesMenu
                                  | PaletteSetStyles.ShowAutoHideButton
                                  | PaletteSetStyles.ShowCloseButton;
                _paletteSet.MinimumSize = new Size(320, 420);

                var control = new UI.BlockPaletteControl();
                _paletteSet.AddVisual("图块库", control);
                _paletteSet.DockEnabled = DockSides.Left | DockSides.Right;
            }
            _paletteSet.Visible = true;
        }
    }
}
