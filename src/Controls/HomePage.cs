/*
 * Home page control; its constructor only loads its declared markup.
 */
using System.Windows.Controls;

namespace CellTool.Controls;

/// <summary>主页。</summary>
public partial class HomePage : UserControl
{
    public HomePage()
    {
        InitializeComponent();
    }
}
