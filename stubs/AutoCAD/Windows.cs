// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Windows): context-menu extensions kept as lists,
// and the palette set as a real WinForms window holding the palettes' controls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>AutoCAD's main window (the host's window when it has one).</summary>
    public class Window
    {
        public IntPtr Handle => IntPtr.Zero;
        public string Text { get; set; } = "AutoCAD";
    }

    public class MenuItem
    {
        public string Text { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public MenuItem(string value) { Text = value; }
        public event EventHandler Click;
        /// <summary>What choosing the item in the menu does.</summary>
        public void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    public class MenuItemCollection : List<MenuItem>
    {
        public new int Add(MenuItem value) { base.Add(value); return Count - 1; }
    }

    public class ContextMenuExtension
    {
        public string Title { get; set; } = "";
        public MenuItemCollection MenuItems { get; } = new MenuItemCollection();
        public event EventHandler Popup;
        /// <summary>What opening the menu does: the extension fills its items.</summary>
        public void OnPopup() => Popup?.Invoke(this, EventArgs.Empty);
    }

    [Flags]
    public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000, Top = 0x4000, Bottom = 0x8000 }

    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 0x10, ShowAutoHideButton = 0x2, ShowCloseButton = 0x8, NameEditable = 0x20, ShowTabForSingle = 0x40, UsePaletteNameAsTitleForSingle = 0x80, Snappable = 0x200 }

    /// <summary>A dockable window of palettes: here a plain form with one tab per palette.</summary>
    public class PaletteSet
    {
        readonly Form form;
        readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        public PaletteSet(string name, Guid toolID)
        {
            Name = name;
            form = new Form { Text = name, Size = new Size(420, 640), ShowInTaskbar = false };
            form.Controls.Add(tabs);
            form.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; form.Hide(); } };
        }
        public PaletteSet(string name) : this(name, Guid.Empty) { }
        public string Name { get; set; }
        public PaletteSetStyles Style { get; set; }
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; }
        public Size MinimumSize { get => form.MinimumSize; set => form.MinimumSize = value; }
        public Size Size { get => form.Size; set => form.Size = value; }
        public bool KeepFocus { get; set; }
        public bool Visible { get => form.Visible; set { if (value) form.Show(); else form.Hide(); } }
        public int Count => tabs.TabPages.Count;
        /// <summary>The window the palette set stands in for.</summary>
        public Form Window => form;
        public void Add(string name, Control control)
        {
            var page = new TabPage(name);
            control.Dock = DockStyle.Fill;
            page.Controls.Add(control);
            tabs.TabPages.Add(page);
        }
        public void Activate(int index) => tabs.SelectedIndex = index;
    }
}
