/*
 * Checks the grid layer: the converters behind grid cells, and which rows the tool, stock, home
 * and offsets edit objects make browsable. Each row test builds an edit object, calls its matching
 * update from CustomAttributes, then reads names through Rows, so the expected sets describe the
 * state after that update. The offsets test also reads, writes and lists standard values through
 * the returned descriptors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using BeldeNia;
using Xunit;
using ZalbeNor;
using static ZalbeNor.CustomAttributes;

namespace RallanexAddon.Tests
{
    public class PropertyGridTests
    {
        // The rows the property grid shows.
        internal static string[] Rows(object edit)
        {
            // Filtering on BrowsableAttribute.Yes drops hidden properties, and sorting by name
            // makes each comparison independent of declaration order; ToolEditTests reuses this
            // for the window's grid.
            return TypeDescriptor.GetProperties(edit, new Attribute[] { BrowsableAttribute.Yes }).Cast<PropertyDescriptor>().Select(p => p.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void ConvertersRefuseWhatIsNoValue()
        {
            // The double converter reads a comma as the decimal separator, so "1,5" gives 1.5, and
            // it writes a negative value with a point.
            Assert.Equal(1.5, new DoubleTypeConverter().ConvertFromInvariantString("1,5"));
            Assert.Equal("-0.25", new DoubleTypeConverter().ConvertToInvariantString(-0.25));
            Assert.ThrowsAny<Exception>(() => new DoubleTypeConverter().ConvertFromInvariantString("abc"));
            Assert.ThrowsAny<Exception>(() => new PositiveDoubleTypeConverter().ConvertFromInvariantString("-1"));
            Assert.Equal(7, new IntegerTypeConverter().ConvertFromInvariantString("7"));
            Assert.ThrowsAny<Exception>(() => new IntegerTypeConverter().ConvertFromInvariantString("1.5"));
            Assert.ThrowsAny<Exception>(() => new PositiveIntegerTypeConverter().ConvertFromInvariantString("-2"));
            // Given a path, the file converter shows only the file name.
            Assert.Equal("part.stl", new FileTypeConverter().ConvertToInvariantString("/tmp/parts/part.stl"));
        }

        [Fact]
        public void ColourMakesTheRoundTrip()
        {
            ColorTypeConverter converter = new ColorTypeConverter();
            // A colour is written as red, green and blue joined by "; ". Reading it needs all
            // three parts, so two parts throw.
            Assert.Equal("10; 20; 30", converter.ConvertToInvariantString(Color.FromArgb(10, 20, 30)));
            Color color = (Color)converter.ConvertFromInvariantString("10; 20; 30");
            Assert.Equal(new[] { 10, 20, 30 }, new int[] { color.R, color.G, color.B });
            Assert.ThrowsAny<Exception>(() => converter.ConvertFromInvariantString("10; 20"));
        }

        [Fact]
        public void ToolRowsFollowTypeAndHolder()
        {
            // The expected list is sorted before comparing, to match Rows, which also sorts.
            ncTool bull = new ncTool("T", 1, Color.Gold, 0, 0, 30, 30, 10, 3, 2, 0, 0, 8, 50, new ncHolder(Color.Gray, 20, 30, 40, 45, 10, 5, 15));
            ToolEdit edit = new ToolEdit(bull);
            ToolEditUpdateAttributes(edit);
            Assert.Equal(new[] { "Color", "D", "D0", "D1", "D2", "D3", "D4", "F1", "F2", "Holder", "HolderColor", "HolderType", "HeightCompensation", "L", "L0", "Name", "Nb", "RadiusCompensation", "RZ", "TAPPER", "Type" }.OrderBy(n => n), Rows(edit));

            // A tool made from name, number and colour alone shows none of the geometry or holder
            // detail rows, only these five.
            ToolEdit none = new ToolEdit(new ncTool("T", 2, Color.Gold));
            ToolEditUpdateAttributes(none);
            Assert.Equal(new[] { "Color", "Holder", "Name", "Nb", "Type" }, Rows(none));
        }

        [Fact]
        public void StockRowsFollowItsType()
        {
            ncMachineDef def = new ncMachineDef();
            // A CylinderX stock shows DX, DY, Xmax, Xmin and Zmax, while a None stock shows only
            // Type. A new StockEdit is built after each change of type.
            def.DefaultStock.Type = ncStock.StockType.CylinderX;
            StockEdit stock = new StockEdit(def);
            StockEditUpdateAttributes(stock);
            Assert.Equal(new[] { "DX", "DY", "Type", "Xmax", "Xmin", "Zmax" }, Rows(stock));
            def.DefaultStock.Type = ncStock.StockType.None;
            stock = new StockEdit(def);
            StockEditUpdateAttributes(stock);
            Assert.Equal(new[] { "Type" }, Rows(stock));
        }

        [Fact]
        public void RotationRowsFollowTheKinematicMode()
        {
            // Builds a fresh HomeEdit for each mode and keeps only the rows starting with Rot, so
            // other rows do not affect the result. Standard and Bevel give none, FourAxisHead
            // gives one and TableHead gives two.
            string[] RotRows(ncMove.KinMode mode)
            {
                HomeEdit home = new HomeEdit(new ncMachineDef());
                UpdateRotAttributes(home, mode, ncMove.KinDefinition.Angles);
                return Rows(home).Where(n => n.StartsWith("Rot")).ToArray();
            }
            Assert.Empty(RotRows(ncMove.KinMode.Standard));
            Assert.Empty(RotRows(ncMove.KinMode.Bevel));
            Assert.Equal(new[] { "Rot1" }, RotRows(ncMove.KinMode.FourAxisHead));
            Assert.Equal(new[] { "Rot1", "Rot2" }, RotRows(ncMove.KinMode.TableHead));
        }

        [Fact]
        public void OffsetRowsAreReadWrittenAndOfferTheTables()
        {
            OffsetsEdit offsets = new OffsetsEdit(new ncMachineDef());
            // A custom property named "G54 X" with category "G54" becomes a grid row with that
            // name and category.
            offsets.Add(new CustomProperty("G54 X", 1.5, "G54"));
            OffstetsEditUpdateAttributes(offsets, ncMove.KinMode.Standard, ncMove.KinDefinition.Angles, new List<string> { "G54", "G55" });

            PropertyDescriptorCollection rows = TypeDescriptor.GetProperties(offsets, new Attribute[] { BrowsableAttribute.Yes });
            PropertyDescriptor row = rows["G54 X"];
            Assert.Equal("G54", row.Category);
            Assert.Equal(1.5, row.GetValue(offsets));
            row.SetValue(offsets, 2.5);
            Assert.Equal(2.5, offsets[0].Value);
            Assert.Equal("G54", offsets.ActiveOffset);
            // The ActiveOffset row offers exactly the table names passed to the update, in the
            // same order.
            Assert.Equal(new[] { "G54", "G55" }, rows["ActiveOffset"].Converter.GetStandardValues().Cast<string>());
        }
    }
}
