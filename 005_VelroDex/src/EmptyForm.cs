/*
 * Windows Forms window with no controls, sized by its designer.
 */
using System.Windows.Forms;

namespace VelroDex
{
    public partial class EmptyForm : Form
    {
        public EmptyForm() => InitializeComponent();
    }
}
