/*
 * Supplies property-grid editors: a check box for bools, a colour picker and a picker for STL
 * files. Each reports a modal style, so the grid shows a button that calls EditValue, and
 * EditValue returns the new value or, when a dialog is cancelled, the value it was given.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;

namespace ZalbeNor
{
    /// <summary>
    /// A bool painted as a check box in its cell and toggled by editing it.
    /// </summary>
    public class CheckEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // No dialog opens: each edit returns the negated value, so one press toggles it; a
            // value that is not a bool makes the cast throw.
            return !(bool)value;
        }

        public override bool GetPaintValueSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override void PaintValue(PaintValueEventArgs e)
        {
            // Draws in the small paint area the grid gives beside the value, checked when the
            // value is true; the cast needs a bool here too.
            ControlPaint.DrawCheckBox(e.Graphics, e.Bounds, (bool)e.Value ? ButtonState.Checked : ButtonState.Normal);
        }
    }

    public class ColorEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // The dialog opens on the current colour, so the value must be a Color or the cast
            // throws.
            using (ColorDialog dialog = new ColorDialog { Color = (Color)value })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.Color : value;
            }
        }
    }

    public class FileEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            // The filter lists STL files first and then all files; value as string gives null when
            // the value is not a string.
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = "STL (*.stl)|*.stl|*.*|*.*", FileName = value as string })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : value;
            }
        }
    }
}
