/*
 * Converts numbers, colours and file paths between property values and the text a property grid
 * shows and accepts. DoubleTypeConverter parses the text and passes the number to a virtual Check,
 * which each subclass overrides to refuse some values or to turn the result into an int;
 * PositiveIntegerTypeConverter runs its sign test ahead of the integer test it inherits.
 * ColorTypeConverter reads and writes three semicolon-separated channels, FileTypeConverter shows
 * only a path's file name, and DropDownListTypeConverter offers a caller-filled list of strings as
 * the only choices.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace ZalbeNor
{
    /// <summary>
    /// A double shown and typed in invariant form; a comma is read as the decimal separator too.
    /// A text that is no number is refused, so the grid keeps the old value.
    /// </summary>
    public class DoubleTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (!(value is string text))
            {
                return base.ConvertFrom(context, culture, value);
            }
            // NumberStyles.Float allows no thousands separator, so "1,5" parses as 1.5 but "1,000"
            // becomes "1.000", which is 1, and "1.2,3" fails and throws.
            if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                throw new FormatException(text);
            }
            // Check runs last and may return another type than double, as IntegerTypeConverter
            // returns an int.
            return Check(number);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // IFormattable covers double and int alike, so the integer subclasses are written out
            // here too; a null format gives the general form, e.g. "0.5" whatever the user's
            // culture.
            if (destinationType == typeof(string) && value is IFormattable number)
            {
                return number.ToString(null, CultureInfo.InvariantCulture);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        protected virtual object Check(double number)
        {
            return number;
        }
    }

    public class PositiveDoubleTypeConverter : DoubleTypeConverter
    {
        protected override object Check(double number)
        {
            // Zero passes, and so does NaN, because it compares false with zero.
            if (number < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(number));
            }
            return number;
        }
    }

    public class IntegerTypeConverter : DoubleTypeConverter
    {
        protected override object Check(double number)
        {
            // A fraction such as 2.5 differs from its floor; NaN never equals its floor, and
            // infinity or 3e9 fails the size test, so the cast below never sees them.
            if (number != Math.Floor(number) || Math.Abs(number) > int.MaxValue)
            {
                throw new FormatException(number.ToString(CultureInfo.InvariantCulture));
            }
            // The value is whole and within range here, so the cast is exact: 42.0 becomes 42.
            return (int)number;
        }
    }

    public class PositiveIntegerTypeConverter : IntegerTypeConverter
    {
        protected override object Check(double number)
        {
            // The sign is tested first, so -1.5 raises ArgumentOutOfRangeException rather than the
            // FormatException the integer test would raise.
            if (number < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(number));
            }
            return base.Check(number);
        }
    }

    /// <summary>
    /// A colour as "R; G; B", both ways.
    /// </summary>
    public class ColorTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (!(value is string text))
            {
                return base.ConvertFrom(context, culture, value);
            }
            // Text in the form ConvertTo writes, "255; 128; 0", splits into exactly three parts;
            // any other count, such as a fourth part for alpha, is refused.
            string[] parts = text.Split(';');
            if (parts.Length != 3)
            {
                throw new FormatException(text);
            }
            // Trim removes the spaces after each separator; int.Parse throws on a non-number and
            // Color.FromArgb throws for a channel outside 0 to 255, and the colour it builds is
            // opaque.
            return Color.FromArgb(int.Parse(parts[0].Trim(), CultureInfo.InvariantCulture), int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture), int.Parse(parts[2].Trim(), CultureInfo.InvariantCulture));
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is Color color)
            {
                // Only R, G and B are written, so any alpha is lost on a round trip through text.
                return color.R + "; " + color.G + "; " + color.B;
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    /// <summary>
    /// A path shown by its file name; a typed path is taken as it is.
    /// </summary>
    public class FileTypeConverter : StringConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is string path)
            {
                // Only the shown text changes: "models/part.stl" appears as "part.stl", while the
                // stored value and any typed text keep the full path.
                return Path.GetFileName(path);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }

    /// <summary>
    /// The values of valuesList as an exclusive drop-down.
    /// </summary>
    public class DropDownListTypeConverter : StringConverter
    {
        /// <summary>
        /// A public field filled by the caller; GetStandardValues wraps the current list each time
        /// it is asked, so later changes show up on the next drop-down.
        /// </summary>
        public List<string> valuesList = new List<string>();

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // Exclusive makes the grid accept only listed values, not free text.
            return true;
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(valuesList);
        }
    }
}
