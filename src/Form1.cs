/*
 * Empty form whose constructor only builds the designer layout and adds no behavior of its own.
 */
using System.Windows.Forms;

namespace ComDownloader
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }
    }
}
