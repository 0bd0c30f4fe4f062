/*
 * Code-behind for a WPF user control; its constructor loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace CadBlockCloud
{
    public partial class BlockPaletteControl : UserControl
    {
        public BlockPaletteControl()
        {
            InitializeComponent();
        }
    }
}
