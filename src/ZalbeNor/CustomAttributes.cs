/*
 * Builds the editable views of a machine definition and its parts for a property browser, and
 * hides or shows their properties at run time. Each nested editor class copies values out of a
 * model object in its constructor and writes them back through a convert method. The static
 * methods all follow one pattern: wrap the instance's current type descriptor, walk its property
 * descriptors, rebuild the ones that need new attributes with TypeDescriptor.CreateProperty, then
 * register the wrapper as an extra provider for that one instance. The Browsable values are fixed
 * when the method runs, so a later change to the tool type, holder flag, stock type or kinematic
 * mode reaches the browser only after the matching method runs again. OffsetsEdit also supplies
 * its own property list through ICustomTypeDescriptor, appending the custom entries held in its
 * collection to its fixed properties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Drawing.Design;

namespace ZalbeNor
{
    /// <summary>
    /// Holds the static attribute-rewriting helpers and the nested editor classes that those
    /// helpers act on.
    /// </summary>
    public class CustomAttributes
    {
        //=> à utiliser pour les boucles foreach qui vont itérer sur les membres d'un objet que je redissines ensuite avec des modified attributes 
        public static void UpdateAttributes(object obj)
        {
            // TypeDescriptorOverridingProvider::OverrideProperty avec une propertyDescriptor qui a les propriétés qu'on souhaite remplacer
            // L'utilisation de TypeDescriptor.CreateProperty est nécessaire pour correctement récupérer les attributs des membres dans une boucle foreach (bizarre donc?)
            // Cela peut permettre également la redéfinition des attributs de classes héritant de propriétés (plus sûr!)

            PropertyOverridingTypeDescriptor modifiedObj = new PropertyOverridingTypeDescriptor(TypeDescriptor.GetProvider(obj).GetTypeDescriptor(obj));

            // The list is read through TypeDescriptor, so any provider already added to this
            // instance by an earlier call shapes which descriptors and attributes are seen here.
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(obj);

            foreach (PropertyDescriptor currentProperty in properties)
            {

                // Collects the attributes to merge into the current property; when it stays empty
                // the property keeps its existing descriptor unchanged.
                List<Attribute> newAttr = new List<Attribute>();

               


                if (newAttr.Count > 0)
                {

                    // CreateProperty builds a descriptor for the same property with the given
                    // attributes merged over the existing ones, so a Browsable(false) placed here
                    // replaces a Browsable(true) declared on the property.
                    PropertyDescriptor newProperty = TypeDescriptor.CreateProperty(obj.GetType(), currentProperty, newAttr.ToArray());

                    modifiedObj.OverrideProperty(newProperty);
                }
            }
            // AddProvider binds the wrapper to this object instance only; other instances of the
            // same editor type keep their declared attributes.
            TypeDescriptor.AddProvider(new TypeDescriptorOverridingProvider(modifiedObj), obj);
        }

        /// <summary>
        /// Hides rotation-axis properties that the given kinematic mode or coordinate definition
        /// does not use, judged only by the property name prefix.
        /// </summary>
        public static void UpdateRotAttributes(object obj, BeldeNia.ncMove.KinMode mode, BeldeNia.ncMove.KinDefinition coorddef)
        {
            // TypeDescriptorOverridingProvider::OverrideProperty avec une propertyDescriptor qui a les propriétés qu'on souhaite remplacer
            // L'utilisation de TypeDescriptor.CreateProperty est nécessaire pour correctement récupérer les attributs des membres dans une boucle foreach (bizarre donc?)
            // Cela peut permettre également la redéfinition des attributs de classes héritant de propriétés (plus sûr!)

            PropertyOverridingTypeDescriptor modifiedObj = new PropertyOverridingTypeDescriptor(TypeDescriptor.GetProvider(obj).GetTypeDescriptor(obj));

            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(obj);

            foreach (PropertyDescriptor currentProperty in properties)
            {

                List<Attribute> newAttr = new List<Attribute>();

                // In Standard or Bevel mode, or with DirVector coordinates, every property whose
                // name starts with "Rot" is hidden. For example, on an object with Rot1 and Rot2
                // both disappear. StartsWith is case-sensitive here, so names such as ROT1X do not
                // match.
                if ((mode == BeldeNia.ncMove.KinMode.Standard) || (mode == BeldeNia.ncMove.KinMode.Bevel) || (coorddef == BeldeNia.ncMove.KinDefinition.DirVector))
                {
                    if (currentProperty.Name.StartsWith("Rot"))
                    {
                        newAttr.Add(new BrowsableAttribute(false));
                    }
                }

                // Four-axis modes use one rotation axis, so only names starting with "Rot2" are
                // hidden and Rot1 stays visible. With DirVector coordinates the first rule has
                // already hidden Rot1 as well; Rot2 then receives two identical Browsable(false)
                // entries, which still leaves it hidden.
                if ((mode == BeldeNia.ncMove.KinMode.FourAxisTable) || (mode == BeldeNia.ncMove.KinMode.FourAxisHead))
                {
                    if (currentProperty.Name.StartsWith("Rot2"))
                    {
                        newAttr.Add(new BrowsableAttribute(false));
                    }
                }


                // Only properties that collected at least one attribute are replaced, so every
                // other property keeps its current descriptor.
                if (newAttr.Count > 0)
                {

                    PropertyDescriptor newProperty = TypeDescriptor.CreateProperty(obj.GetType(), currentProperty, newAttr.ToArray());

                    modifiedObj.OverrideProperty(newProperty);
                }
            }
            TypeDescriptor.AddProvider(new TypeDescriptorOverridingProvider(modifiedObj), obj);
        }

        /// <summary>
        /// Shows the tool and holder fields that match the current tool type and holder settings.
        /// Most of them are declared Browsable(false), so this method mainly adds Browsable(true);
        /// the NULL type is the one case that hides fields that are normally visible.
        /// </summary>
        public static void ToolEditUpdateAttributes(ToolEdit tool)
        {
            PropertyOverridingTypeDescriptor modifiedObj = new PropertyOverridingTypeDescriptor(TypeDescriptor.GetProvider(tool).GetTypeDescriptor(tool));

            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(tool);

            foreach (PropertyDescriptor currentProperty in properties)
            {
                List<Attribute> newAttr = new List<Attribute>();
                string name = currentProperty.Name;

                // Without a holder, nothing is added for the holder fields, so they keep their
                // declared Browsable(false) and the whole HOLDER category stays hidden.
                if (tool.Holder)
                {
                    if (name == "HolderColor" || name == "HolderType")
                    {
                        newAttr.Add(new BrowsableAttribute(true));
                    }

                    // An STL holder exposes its file and height compensation; any other holder
                    // type exposes the seven parametric sizes D1 to D4, F1, F2 and TAPPER instead.
                    // HolderHeightCompensation is therefore shown only for STL holders.
                    if (tool.HolderType == BeldeNia.ncHolder.HolderType.STL)
                    {
                        if (name == "HolderStlFileName" || name == "HolderHeightCompensation")
                        {
                            newAttr.Add(new BrowsableAttribute(true));
                        }
                    }
                    else
                    {
                        if (name == "D1" || name == "D2" || name == "D3" || name == "D4" || name == "F1" || name == "F2" || name == "TAPPER")
                        {
                            newAttr.Add(new BrowsableAttribute(true));
                        }
                    }
                }

                // Each tool type reveals only the geometry values that ncToolConvert reads for
                // that type. Types with no case here, if any, leave all geometry fields at their
                // declared visibility.
                switch (tool.Type)
                {
                    // A NULL tool has no geometry, so the lengths and the two compensations, which
                    // are normally visible, are hidden. ncToolConvert also ignores them for this
                    // type.
                    case BeldeNia.ncTool.ToolType.NULL:
                        if (name == "L0" || name == "D0" || name == "HeightCompensation" || name == "RadiusCompensation")
                        {
                            newAttr.Add(new BrowsableAttribute(false));
                        }
                        break;
                    case BeldeNia.ncTool.ToolType.STL:
                        if (name == "StlFileName")
                        {
                            newAttr.Add(new BrowsableAttribute(true));
                        }
                        break;
                    // Cylindrical and ball tools share the same inputs, D and L; the corner radius
                    // and height are derived from D during conversion.
                    case BeldeNia.ncTool.ToolType.CYLINDRICAL:
                    case BeldeNia.ncTool.ToolType.BALL:
                        if (name == "D" || name == "L")
                        {
                            newAttr.Add(new BrowsableAttribute(true));
                        }
                        break;
                    // Bull tools also need RZ, the corner radius that ncToolConvert subtracts from
                    // D/2. For example, D = 10 and RZ = 2 give a flat radius of 3.
                    case BeldeNia.ncTool.ToolType.BULL:
                        if (name == "D" || name == "L" || name == "RZ")
                        {
                            newAttr.Add(new BrowsableAttribute(true));
                        }
                        break;
                    case BeldeNia.ncTool.ToolType.TAPPER:
                        if (name == "D" || name == "L" || name == "H" || name == "Beta")
                        {
                            newAttr.Add(new BrowsableAttribute(true));
                        }
                        break;
                    // D is not shown for TAPPER_BALL because ncToolConvert derives the diameter as
                    // 2 * RZ.
                    case BeldeNia.ncTool.ToolType.TAPPER_BALL:
                        if (name == "RZ" || name == "L" || name == "H" || name == "Beta")
                        {
                            newAttr.Add(new BrowsableAttribute(true));
                        }
                        break;
                    // Drill tools expose Alpha in degrees, which ncToolConvert uses to compute the
                    // tip height from D.
                    case BeldeNia.ncTool.ToolType.DRILL:
                        if (name == "D" || name == "L" || name == "Alpha")
                        {
                            newAttr.Add(new BrowsableAttribute(true));
                        }
                        break;
                }

                if (newAttr.Count > 0)
                {
                    PropertyDescriptor newProperty = TypeDescriptor.CreateProperty(tool.GetType(), currentProperty, newAttr.ToArray());

                    modifiedObj.OverrideProperty(newProperty);
                }
            }
            // The provider sits on the tool editor instance, so the browser shows the new
            // visibility only when it reads the properties again after this call.
            TypeDescriptor.AddProvider(new TypeDescriptorOverridingProvider(modifiedObj), tool);
        }

        /// <summary>
        /// Hides the members inherited from CollectionBase and passes the drop-down choices for
        /// ActiveOffset to that property's converter.
        /// </summary>
        public static void OffstetsEditUpdateAttributes(OffsetsEdit offsets, BeldeNia.ncMove.KinMode mode, BeldeNia.ncMove.KinDefinition coorddef, List<string> list)
        {
            PropertyOverridingTypeDescriptor modifiedObj = new PropertyOverridingTypeDescriptor(TypeDescriptor.GetProvider(offsets).GetTypeDescriptor(offsets));

            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(offsets);

            foreach (PropertyDescriptor currentProperty in properties)
            {
                List<Attribute> newAttr = new List<Attribute>();

                // ComponentType names the declaring type, so this hides properties that
                // CollectionBase itself declares, such as Count and Capacity, which would
                // otherwise appear next to the offsets fields.
                if (currentProperty.ComponentType.Name == "CollectionBase")
                {
                    newAttr.Add(new BrowsableAttribute(false));
                }

                // ActiveOffset is not rebuilt; its converter instance is changed in place. For the
                // choice to take effect in ncMachineDefConvert, the strings in list must equal
                // OffsetTables names exactly.
                if (currentProperty.Name == "ActiveOffset")
                {
                    // The cast yields null if the property's converter is not a
                    // DropDownListTypeConverter, and the list is then not applied.
                    DropDownListTypeConverter converter = currentProperty.Converter as DropDownListTypeConverter;
                    if (converter != null)
                    {
                        converter.valuesList = list;
                    }
                }

                if (newAttr.Count > 0)
                {
                    PropertyDescriptor newProperty = TypeDescriptor.CreateProperty(offsets.GetType(), currentProperty, newAttr.ToArray());

                    modifiedObj.OverrideProperty(newProperty);
                }
            }
            TypeDescriptor.AddProvider(new TypeDescriptorOverridingProvider(modifiedObj), offsets);
        }

        /// <summary>
        /// Hides the stock bounds that do not apply to the current stock type; every property that
        /// is not hidden keeps its declared visibility.
        /// </summary>
        public static void StockEditUpdateAttributes(StockEdit stock)
        {
            PropertyOverridingTypeDescriptor modifiedObj = new PropertyOverridingTypeDescriptor(TypeDescriptor.GetProvider(stock).GetTypeDescriptor(stock));

            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(stock);

            foreach (PropertyDescriptor currentProperty in properties)
            {
                List<Attribute> newAttr = new List<Attribute>();
                string name = currentProperty.Name;

                // With no stock, every property except Type is hidden, grid spacing included.
                if (stock.Type == BeldeNia.ncStock.StockType.None)
                {
                    if (name != "Type")
                    {
                        newAttr.Add(new BrowsableAttribute(false));
                    }
                }

                // For CylinderX, Ymin, Zmin and Ymax are hidden, leaving Xmin, Xmax, Zmax and the
                // grid values. The Y and Z cases below follow the same scheme with their axes
                // swapped.
                if (stock.Type == BeldeNia.ncStock.StockType.CylinderX)
                {
                    if (name == "Ymin" || name == "Zmin" || name == "Ymax")
                    {
                        newAttr.Add(new BrowsableAttribute(false));
                    }
                }

                if (stock.Type == BeldeNia.ncStock.StockType.CylinderY)
                {
                    if (name == "Xmin" || name == "Zmin" || name == "Xmax")
                    {
                        newAttr.Add(new BrowsableAttribute(false));
                    }
                }

                if (stock.Type == BeldeNia.ncStock.StockType.CylinderZ)
                {
                    if (name == "Ymin" || name == "Xmin" || name == "Ymax")
                    {
                        newAttr.Add(new BrowsableAttribute(false));
                    }
                }

                if (newAttr.Count > 0)
                {
                    PropertyDescriptor newProperty = TypeDescriptor.CreateProperty(stock.GetType(), currentProperty, newAttr.ToArray());

                    modifiedObj.OverrideProperty(newProperty);
                }
            }
            TypeDescriptor.AddProvider(new TypeDescriptorOverridingProvider(modifiedObj), stock);
        }



        /// <summary>
        /// Editor view of the kinematic chain: table flags, two rotation axes, two axis origins and
        /// a reference translation and rotation. The reference values are hidden from the browser
        /// but still copied both ways.
        /// </summary>
        public class KinEdit
        {
            [Category("TABLE")]
            [DisplayName("TABLE X")]
            [Editor(typeof(CheckEditor), typeof(UITypeEditor))]
            public bool TABLEX { get; set; }

            [Category("TABLE")]
            [DisplayName("TABLE Y")]
            [Editor(typeof(CheckEditor), typeof(UITypeEditor))]
            public bool TABLEY { get; set; }

            [Category("TABLE")]
            [DisplayName("TABLE Z")]
            [Editor(typeof(CheckEditor), typeof(UITypeEditor))]
            public bool TABLEZ { get; set; }

            [Category("ROTATION AXIS 1")]
            [DisplayName("X")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double ROT1X { get; set; }

            [Category("ROTATION AXIS 1")]
            [DisplayName("Y")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double ROT1Y { get; set; }

            [Category("ROTATION AXIS 1")]
            [DisplayName("Z")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double ROT1Z { get; set; }

            [Category("ROTATION AXIS 2")]
            [DisplayName("X")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double ROT2X { get; set; }

            [Category("ROTATION AXIS 2")]
            [DisplayName("Y")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double ROT2Y { get; set; }

            [Category("ROTATION AXIS 2")]
            [DisplayName("Z")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double ROT2Z { get; set; }

            [Category("ORIGIN AXIS 1")]
            [DisplayName("X")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double ORI1X { get; set; }

            [Category("ORIGIN AXIS 1")]
            [DisplayName("Y")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double ORI1Y { get; set; }

            [Category("ORIGIN AXIS 1")]
            [DisplayName("Z")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double ORI1Z { get; set; }

            [Category("ORIGIN AXIS 2")]
            [DisplayName("X")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double ORI2X { get; set; }

            [Category("ORIGIN AXIS 2")]
            [DisplayName("Y")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double ORI2Y { get; set; }

            [Category("ORIGIN AXIS 2")]
            [DisplayName("Z")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double ORI2Z { get; set; }

            /// <summary>
            /// The leading tab in the category name makes it sort ahead of names that begin with a
            /// letter when the browser orders categories by name; the other tab-prefixed categories
            /// in this file use the same device.
            /// </summary>
            [Category("	REFERENCE TRANSLATION")]
            [DisplayName("X")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            [Browsable(false)]
            public double REFX { get; set; }

            [Category("	REFERENCE TRANSLATION")]
            [DisplayName("Y")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            [Browsable(false)]
            public double REFY { get; set; }

            [Category("	REFERENCE TRANSLATION")]
            [DisplayName("Z")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            [Browsable(false)]
            public double REFZ { get; set; }

            [Category("	REFERENCE ROTATION")]
            [DisplayName("RX")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            [Browsable(false)]
            public double REFRX { get; set; }

            [Category("	REFERENCE ROTATION")]
            [DisplayName("RY")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            [Browsable(false)]
            public double REFRY { get; set; }

            [Category("	REFERENCE ROTATION")]
            [DisplayName("RZ")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            [Browsable(false)]
            public double REFRZ { get; set; }


            /// <summary>
            /// Reads indices 0 and 1 of kin.Rot and kin.Ori, so both arrays must hold at least two
            /// entries.
            /// </summary>
            public KinEdit(BeldeNia.ncKin kin)
            {
                this.TABLEX = kin.TableX;
                this.TABLEY = kin.TableY;
                this.TABLEZ = kin.TableZ;

                this.ROT1X = kin.Rot[0].X;
                this.ROT1Y = kin.Rot[0].Y;
                this.ROT1Z = kin.Rot[0].Z;

                this.ROT2X = kin.Rot[1].X;
                this.ROT2Y = kin.Rot[1].Y;
                this.ROT2Z = kin.Rot[1].Z;

                this.ORI1X = kin.Ori[0].X;
                this.ORI1Y = kin.Ori[0].Y;
                this.ORI1Z = kin.Ori[0].Z;

                this.ORI2X = kin.Ori[1].X;
                this.ORI2Y = kin.Ori[1].Y;
                this.ORI2Z = kin.Ori[1].Z;

                this.REFX = kin.RefTranslation.X;
                this.REFY = kin.RefTranslation.Y;
                this.REFZ = kin.RefTranslation.Z;

                this.REFRX = kin.RefRotation.X;
                this.REFRY = kin.RefRotation.Y;
                this.REFRZ = kin.RefRotation.Z;

            }

            /// <summary>
            /// Builds a new ncKin rather than changing the source. It writes into K.Rot[1] and
            /// K.Ori[1], so the ncKin constructor must already provide arrays of at least two
            /// slots.
            /// </summary>
            public BeldeNia.ncKin ncKinConvert(List<BeldeNia.ncKinElement> elements)
            {
                BeldeNia.ncKin K = new BeldeNia.ncKin();
                K.TableX = this.TABLEX;
                K.TableY = this.TABLEY;
                K.TableZ = this.TABLEZ;

                
                K.Rot[0] = new BeldeNia.ncCoord(this.ROT1X, this.ROT1Y, this.ROT1Z);
                K.Rot[1] = new BeldeNia.ncCoord(this.ROT2X, this.ROT2Y, this.ROT2Z);

                K.Ori[0] = new BeldeNia.ncCoord(this.ORI1X, this.ORI1Y, this.ORI1Z);
                K.Ori[1] = new BeldeNia.ncCoord(this.ORI2X, this.ORI2Y, this.ORI2Z);

                K.RefTranslation = new BeldeNia.ncCoord(this.REFX, this.REFY, this.REFZ);
                K.RefRotation = new BeldeNia.ncCoord(this.REFRX, this.REFRY, this.REFRZ);

                // The element list is stored by reference, so later changes the caller makes to
                // that list are seen through K.Elements.
                K.Elements = elements;

                return K;
            }


        }

        /// <summary>
        /// Editor view of one kinematic element; its position values and scale are kept but hidden
        /// from the browser.
        /// </summary>
        public class ElementEdit
        {
            [Category("GEO")]
            [DisplayName("TYPE")]
            public BeldeNia.ncKinElement.ElementType Type { get; set; }

            /// <summary>
            /// Hidden from the browser, but still passed back to the element constructor, so the
            /// value survives a round trip.
            /// </summary>
            [Category("GEO")]
            [DisplayName("IS TOOL")]
            [Browsable(false)]
            public bool IsTool { get; set; }

            [Category("GEO")]
            [DisplayName("FILE")]
            [TypeConverter(typeof(FileTypeConverter))]
            [Editor(typeof(FileEditor), typeof(UITypeEditor))]
            public String StlFileName { get; set; }

            [Category("MISC")]
            [DisplayName("COLOR")]
            [TypeConverter(typeof(ColorTypeConverter))]
            [Editor(typeof(ColorEditor), typeof(UITypeEditor))]
            public System.Drawing.Color Color { get; set; }

            [Category("MISC")]
            [DisplayName("DISPLAY STYLE")]
            public BeldeNia.ncPart.RenderStyle Style { get; set; }

            [Category("TRANSLATION")]
            [DisplayName("X")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            [Browsable(false)]
            public double X { get; set; }

            [Category("TRANSLATION")]
            [DisplayName("Y")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            [Browsable(false)]
            public double Y { get; set; }

            [Category("TRANSLATION")]
            [DisplayName("Z")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            [Browsable(false)]
            public double Z { get; set; }

            [Category("ROTATION")]
            [DisplayName("RX")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            [Browsable(false)]
            public double RX { get; set; }

            [Category("ROTATION")]
            [DisplayName("RY")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            [Browsable(false)]
            public double RY { get; set; }

            [Category("ROTATION")]
            [DisplayName("RZ")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            [Browsable(false)]
            public double RZ { get; set; }

            [Browsable(false)]
            public BeldeNia.ncCoord Scale { get; set; }


            /// <summary>
            /// Reads through el.Part and el.Part.Position, so both must be non-null.
            /// </summary>
            public ElementEdit(BeldeNia.ncKinElement el)
            {
                this.Type = el.Type;
                this.IsTool = el.IsTool;
                this.StlFileName = el.Part.StlFileName;
                this.Color = el.Part.Color;
                this.Style = el.Part.Style;
                this.X = el.Part.Position.Translation.X;
                this.Y = el.Part.Position.Translation.Y;
                this.Z = el.Part.Position.Translation.Z;
                this.RX = el.Part.Position.Rotation.X;
                this.RY = el.Part.Position.Rotation.Y;
                this.RZ = el.Part.Position.Rotation.Z;
                this.Scale = el.Part.Position.Scale.Clone();
            }

            /// <summary>
            /// Rebuilds the position from the six edited values plus the stored scale and passes
            /// it, together with the other fields, to a new element.
            /// </summary>
            public BeldeNia.ncKinElement ncKinElementConvert()
            {
                BeldeNia.ncPartPos p = new BeldeNia.ncPartPos();
                p.Translation = new BeldeNia.ncCoord(this.X, this.Y, this.Z);
                p.Rotation = new BeldeNia.ncCoord(this.RX, this.RY, this.RZ);
                p.Scale = this.Scale.Clone();
                return new BeldeNia.ncKinElement(this.StlFileName, this.Color, this.Type, this.Style, this.IsTool, false, p);
            }


        }

        /// <summary>
        /// Editor view of one lexer entry: its name, color, regex pattern and keep flag, plus a
        /// link count.
        /// </summary>
        public class EntryEdit
        {
            [Category("ENTRY")]
            [DisplayName("NAME")]
            public string CmdName { get; set; }

            [Category("ENTRY")]
            [DisplayName("COLOR")]
            [TypeConverter(typeof(ColorTypeConverter))]
            [Editor(typeof(ColorEditor), typeof(UITypeEditor))]
            public System.Drawing.Color Color { get; set; }

            [Category("ENTRY")]
            [DisplayName("REGEX PATTERN")]
            [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
            public string Pattern { get; set; }

            [Category("ENTRY")]
            [DisplayName("KEEP IF FOUND")]
            [Editor(typeof(CheckEditor), typeof(UITypeEditor))]
            public bool KeepIfFound { get; set; }

            [Category("ENTRY")]
            [DisplayName("LINKS NB")]
            [TypeConverter(typeof(PositiveIntegerTypeConverter))]
            public int LinkNb { get; set; }

            public EntryEdit(BeldeNia.ncLexerEntry entry)
            {
                this.CmdName = entry.CmdName;
                this.Color = entry.Color;
                this.Pattern = entry.Pattern;
                this.KeepIfFound = entry.KeepIfFound;
                // LinkNb is only shown here; ncLexerEntryConvert takes no part of it and passes no
                // links to the new entry.
                this.LinkNb = entry.Links.Count() ;
            }

            public BeldeNia.ncLexerEntry ncLexerEntryConvert()
            {
                return new BeldeNia.ncLexerEntry(this.Color, this.CmdName, this.Pattern, this.KeepIfFound);
            }


        }

        /// <summary>
        /// Editor view of one lexer link; the convert method passes the same four values in the
        /// order Pattern, Cmd, Extract, ExtractId.
        /// </summary>
        public class LinkEdit
        {

            [Category("LINK")]
            [DisplayName("TYPE")]
            public BeldeNia.ncLexerLink.CmdType Cmd { get; set; }

            [Category("LINK")]
            [DisplayName("REGEX PATTERN")]
            [Editor(typeof(System.ComponentModel.Design.MultilineStringEditor), typeof(UITypeEditor))]
            public string Pattern { get; set; }

            [Category("LINK")]
            [DisplayName("MATCH ID")]
            [TypeConverter(typeof(PositiveIntegerTypeConverter))]
            public int ExtractId { get; set; }

            [Category("LINK")]
            [DisplayName("MATCH EXTRACT")]
            [Editor(typeof(CheckEditor), typeof(UITypeEditor))]
            public bool Extract { get; set; }

            public LinkEdit(BeldeNia.ncLexerLink link)
            {
                this.Cmd = link.Cmd;
                this.Pattern = link.Pattern;
                this.ExtractId = link.ExtractId;
                this.Extract = link.Extract;
            }

            public BeldeNia.ncLexerLink ncLexerLinkConvert()
            {
                return new BeldeNia.ncLexerLink(this.Pattern, this.Cmd, this.Extract, this.ExtractId);
            }
        }

        /// <summary>
        /// Editor view of a tool and its optional holder. The geometry fields are flat values
        /// mapped by index to the tool's Parameters array, and ToolEditUpdateAttributes decides
        /// which of them the browser shows.
        /// </summary>
        public class ToolEdit
        {
            /// <summary>
            /// Two tabs sort MAIN ahead of GEOMETRY, which has one, and GEOMETRY ahead of HOLDER,
            /// which has none.
            /// </summary>
            [Category("		MAIN")]
            [DisplayName("NB")]
            [TypeConverter(typeof(IntegerTypeConverter))]
            public int Nb { get; set; }

            [Category("		MAIN")]
            [DisplayName("TYPE")]
            public BeldeNia.ncTool.ToolType Type { get; set; }

            [Category("		MAIN")]
            [DisplayName("COLOR")]
            [TypeConverter(typeof(ColorTypeConverter))]
            [Editor(typeof(ColorEditor), typeof(UITypeEditor))]
            public System.Drawing.Color Color { get; set; }

            [Category("		MAIN")]
            [DisplayName("NAME")]
            public string Name { get; set; }

            /// <summary>
            /// Axis is hidden from the browser but copied both ways, so its value is kept.
            /// </summary>
            [Category("		MAIN")]
            [DisplayName("AXIS")]
            [Browsable(false)]
            public BeldeNia.ncTool.ToolAxis Axis { get; set; }

            [Category("		MAIN")]
            [DisplayName("HEIGHT COMPENSATION")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double HeightCompensation { get; set; }

            [Category("		MAIN")]
            [DisplayName("RADIUS COMPENSATION")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            public double RadiusCompensation { get; set; }

            [Category("		MAIN")]
            [DisplayName("ADD TOOL HOLDER")]
            [Editor(typeof(CheckEditor), typeof(UITypeEditor))]
            public bool Holder { get; set; }

            [Category("	GEOMETRY")]
            [DisplayName("FILE")]
            [TypeConverter(typeof(FileTypeConverter))]
            [Editor(typeof(FileEditor), typeof(UITypeEditor))]
            [Browsable(false)]
            public String StlFileName { get; set; }

            /// <summary>
            /// The geometry fields from H to Beta are hidden by default and revealed per tool type;
            /// D0 and L0 have no Browsable attribute and so are visible unless the type is NULL.
            /// </summary>
            [Category("	GEOMETRY")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            [Browsable(false)]
            public double H { get; set; }
            [Category("	GEOMETRY")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            [Browsable(false)]
            public double L { get; set; }
            [Category("	GEOMETRY")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            [Browsable(false)]
            public double D { get; set; }
            [Category("	GEOMETRY")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            [Browsable(false)]
            public double RR { get; set; }
            [Category("	GEOMETRY")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            [Browsable(false)]
            public double RZ { get; set; }
            [Category("	GEOMETRY")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            [Browsable(false)]
            public double Alpha { get; set; }
            [Category("	GEOMETRY")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            [Browsable(false)]
            public double Beta { get; set; }
            [Category("	GEOMETRY")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            public double D0 { get; set; }
            [Category("	GEOMETRY")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            public double L0 { get; set; }



            /// <summary>
            /// All holder fields start hidden; ToolEditUpdateAttributes reveals them only when
            /// Holder is true.
            /// </summary>
            [Category("HOLDER")]
            [DisplayName("COLOR")]
            [TypeConverter(typeof(ColorTypeConverter))]
            [Editor(typeof(ColorEditor), typeof(UITypeEditor))]
            [Browsable(false)]
            public System.Drawing.Color HolderColor { get; set; }

            [Category("HOLDER")]
            [DisplayName("TYPE")]
            [Browsable(false)]
            public BeldeNia.ncHolder.HolderType HolderType { get; set; }

            [Category("HOLDER")]
            [DisplayName("HEIGHT")]
            [Browsable(false)]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double HolderHeightCompensation { get; set; }

            [Category("HOLDER")]
            [DisplayName("FILE")]
            [TypeConverter(typeof(FileTypeConverter))]
            [Editor(typeof(FileEditor), typeof(UITypeEditor))]
            [Browsable(false)]
            public String HolderStlFileName { get; set; }


            [Category("HOLDER")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            [Browsable(false)]
            public double D1 { get; set; }
            [Category("HOLDER")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            [Browsable(false)]
            public double D2 { get; set; }
            [Category("HOLDER")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            [Browsable(false)]
            public double D3 { get; set; }
            [Category("HOLDER")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            [Browsable(false)]
            public double D4 { get; set; }
            [Category("HOLDER")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            [Browsable(false)]
            public double F1 { get; set; }
            [Category("HOLDER")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            [Browsable(false)]
            public double F2 { get; set; }
            [Category("HOLDER")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            [Browsable(false)]
            public double TAPPER { get; set; }



            /// <summary>
            /// A null tool.Holder becomes Holder = false, and every holder field keeps its default
            /// value.
            /// </summary>
            public ToolEdit(BeldeNia.ncTool tool)
            {
                if (tool.Holder != null)
                {
                    this.Holder = true;
                    this.HolderColor = tool.Holder.Color;

                    this.HolderType = tool.Holder.Type;
                    this.HolderHeightCompensation = tool.Holder.HeightComp;

                    if (this.HolderType == BeldeNia.ncHolder.HolderType.STL)
                    {
                        this.HolderStlFileName = tool.Holder.StlFileName;
                    }
                    else
                    {
                        // Parametric holders are read from indices 0 to 6 in the order D1, D2, D3,
                        // D4, F1, F2, TAPPER, which is the order ncToolConvert passes them back to
                        // the ncHolder constructor.
                        this.D1 = tool.Holder.Parameters[0];
                        this.D2 = tool.Holder.Parameters[1];
                        this.D3 = tool.Holder.Parameters[2];
                        this.D4 = tool.Holder.Parameters[3];
                        this.F1 = tool.Holder.Parameters[4];
                        this.F2 = tool.Holder.Parameters[5];
                        this.TAPPER = tool.Holder.Parameters[6];

                    }
           

                }
                else { this.Holder = false; }

                this.Type = tool.Type;
                this.Name = tool.Name;
                this.Color = tool.Color;
                this.Nb = tool.Nb;
                this.Axis = tool.Axis;
                // For NULL tools neither compensations nor parameters are read, so they stay at 0
                // in the editor.
                if (tool.Type != BeldeNia.ncTool.ToolType.NULL)
                {
                    this.HeightCompensation = tool.HeightComp;
                    this.RadiusCompensation = tool.RadiusComp;
                    if (tool.Type == BeldeNia.ncTool.ToolType.STL)
                    {
                        this.StlFileName = tool.StlFileName;
                    }
                    else
                    {
                        // Parameters must hold at least nine entries, read as H, L, D, RR, RZ,
                        // Alpha, Beta, D0, L0; the default branch of ncToolConvert passes them
                        // back in that same order.
                        this.H = tool.Parameters[0];
                        this.L = tool.Parameters[1];
                        this.D = tool.Parameters[2];
                        this.RR = tool.Parameters[3];
                        this.RZ = tool.Parameters[4];
                        this.Alpha = tool.Parameters[5];
                        this.Beta = tool.Parameters[6];
                        this.D0 = tool.Parameters[7];
                        this.L0 = tool.Parameters[8];
                    }
                }

            }

            /// <summary>
            /// Rebuilds the tool from the fields that apply to its type and derives the others. The
            /// constructor arguments after the two compensations are H, L, D, RR, RZ, Alpha, Beta,
            /// D0, L0, as the default branch shows.
            /// </summary>
            public BeldeNia.ncTool ncToolConvert()
            {

                BeldeNia.ncTool T;
                switch (this.Type)
                {
                    case BeldeNia.ncTool.ToolType.NULL:
                        // A NULL tool returns at once, so it gets no holder even when Holder is
                        // true, and Axis and Type are not copied onto it afterwards.
                        return new BeldeNia.ncTool(this.Name, this.Nb, this.Color) ;
                    case BeldeNia.ncTool.ToolType.STL:
                        T = new BeldeNia.ncTool(this.Name, this.Nb, this.Color, this.HeightCompensation, this.RadiusCompensation, this.StlFileName, null);
                        break;
                    case BeldeNia.ncTool.ToolType.CYLINDRICAL:
                        // H is set equal to L, and RR to D/2 with no corner radius. For example, D
                        // = 10 and L = 50 give H = 50, L = 50, RR = 5, RZ = 0.
                        T = new BeldeNia.ncTool(this.Name, this.Nb, this.Color, this.HeightCompensation, this.RadiusCompensation, this.L, this.L, this.D, this.D / 2, 0, 0, 0, this.D0, this.L0, null);
                        break;
                    case BeldeNia.ncTool.ToolType.BALL:
                        // A ball tool has RR = 0 and RZ = D/2, so D = 10 gives a corner radius of
                        // 5.
                        T = new BeldeNia.ncTool(this.Name, this.Nb, this.Color, this.HeightCompensation, this.RadiusCompensation, this.L, this.L, this.D, 0, this.D / 2, 0, 0, this.D0, this.L0, null);
                        break;
                    case BeldeNia.ncTool.ToolType.BULL:
                        // The flat radius is what remains of D/2 after the corner: D = 10 and RZ =
                        // 2 give RR = 3 and RZ = 2. An RZ greater than D/2 makes RR negative.
                        T = new BeldeNia.ncTool(this.Name, this.Nb, this.Color, this.HeightCompensation, this.RadiusCompensation, this.L, this.L, this.D, this.D / 2 - this.RZ, this.RZ, 0, 0, this.D0, this.L0, null);
                        break;
                    case BeldeNia.ncTool.ToolType.TAPPER:
                        T = new BeldeNia.ncTool(this.Name, this.Nb, this.Color, this.HeightCompensation, this.RadiusCompensation, this.H, this.L, this.D, this.D / 2, 0, 0, this.Beta, this.D0, this.L0, null);
                        break;
                    case BeldeNia.ncTool.ToolType.TAPPER_BALL:
                        // The diameter comes from the ball radius: RZ = 3 gives D = 6, RR = 0 and
                        // RZ = 3, together with the edited H, L and Beta.
                        T = new BeldeNia.ncTool(this.Name, this.Nb, this.Color, this.HeightCompensation, this.RadiusCompensation, this.H, this.L, 2 * this.RZ, 0, this.RZ, 0, this.Beta, this.D0, this.L0, null);
                        break;
                    case BeldeNia.ncTool.ToolType.DRILL:
                        // Alpha is converted from degrees to radians for the tangent. For example,
                        // D = 10 and Alpha = 45 give RR = 5 and RZ = 5 * tan(45°) = 5, with Alpha
                        // passed as 45 and Beta as 0.
                        T = new BeldeNia.ncTool(this.Name, this.Nb, this.Color, this.HeightCompensation, this.RadiusCompensation, this.L, this.L, this.D, this.D / 2, this.D/2*Math.Tan(this.Alpha*Math.PI/180), this.Alpha,0,this.D0,this.L0, null);
                        break;
                    default:
                        // Types without their own branch pass every edited geometry value through
                        // unchanged.
                        T = new BeldeNia.ncTool(this.Name, this.Nb, this.Color, this.HeightCompensation, this.RadiusCompensation, this.H, this.L, this.D, this.RR, this.RZ, this.Alpha, this.Beta, this.D0, this.L0, null);
                        break;
                }
                // Axis and Type are not constructor arguments, so they are copied after
                // construction for every non-NULL type.
                T.Axis = this.Axis;
                T.Type = this.Type;

                // The holder is built from either the STL fields or the seven sizes, chosen by
                // HolderType, exactly as the constructor read them.
                if (this.Holder)
                {
                    if (this.HolderType == BeldeNia.ncHolder.HolderType.STL)
                    {
                        T.Holder = new BeldeNia.ncHolder(this.HolderColor, this.HolderHeightCompensation, this.HolderStlFileName);
                    }
                    else
                    {
                        T.Holder = new BeldeNia.ncHolder(this.HolderColor, this.D1, this.D2, this.D3, this.D4, this.F1, this.F2, this.TAPPER);
                    }
                }

                return T;
            }

        }

        /// <summary>
        /// Editor view of the machine definition's default stock: a type, min and max corners, and
        /// X/Y grid spacing.
        /// </summary>
        public class StockEdit
        {
            /// <summary>
            /// Type drives StockEditUpdateAttributes; two tabs keep the TYPE category first, ahead
            /// of MIN.
            /// </summary>
            [Category("		TYPE")]
            public BeldeNia.ncStock.StockType Type { get; set; }

            [Category("	MIN")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Xmin { get; set; }

            [Category("	MIN")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Ymin { get; set; }

            [Category("	MIN")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Zmin { get; set; }

            [Category("MAX")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Xmax { get; set; }

            [Category("MAX")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Ymax { get; set; }

            [Category("MAX")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Zmax { get; set; }

            [Category("GRID")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double DX { get; set; }

            [Category("GRID")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double DY { get; set; }

            public StockEdit(BeldeNia.ncMachineDef def)
            {
                this.Type = def.DefaultStock.Type;
                this.Xmin = def.DefaultStock.Min.X;
                this.Ymin = def.DefaultStock.Min.Y;
                this.Zmin = def.DefaultStock.Min.Z;
                this.Xmax = def.DefaultStock.Max.X;
                this.Ymax = def.DefaultStock.Max.Y;
                this.Zmax = def.DefaultStock.Max.Z;
                this.DX = def.DefaultStock.GridSpacing.X;
                this.DY = def.DefaultStock.GridSpacing.Y;
            }

            /// <summary>
            /// Writes into the passed definition's DefaultStock and returns that same instance, not
            /// a copy.
            /// </summary>
            public BeldeNia.ncMachineDef ncMachineDefConvert(BeldeNia.ncMachineDef def)
            {
                def.DefaultStock.Type = this.Type;
                // Each axis is sorted, so swapped bounds are corrected: Xmin = 10 and Xmax = -5
                // store Min.X = -5 and Max.X = 10.
                def.DefaultStock.Min = new BeldeNia.ncCoord(Math.Min(this.Xmin, this.Xmax), Math.Min(this.Ymin, this.Ymax), Math.Min(this.Zmin, this.Zmax));
                def.DefaultStock.Max = new BeldeNia.ncCoord(Math.Max(this.Xmin, this.Xmax), Math.Max(this.Ymin, this.Ymax), Math.Max(this.Zmin, this.Zmax));
                // Only X and Y spacing are edited; Z spacing is always written as 0.
                def.DefaultStock.GridSpacing = new BeldeNia.ncCoord(this.DX, this.DY, 0);
                return def;
            }
        }



        /// <summary>
        /// Editor view of the general machine settings: kinematic mode, coordinate definition,
        /// default speeds and plane, relative mode and arc handling.
        /// </summary>
        public class MainEdit
        {
            [Category("MAIN")]
            [DisplayName("MODE")]
            public BeldeNia.ncMove.KinMode Mode { get; set; }

            [Category("MAIN")]
            [DisplayName("COORDINATE DEFINITION")]
            public BeldeNia.ncMove.KinDefinition CoordDef { get; set; }

            [Category("MAIN")]
            [DisplayName("DEFAULT RAPID SPEED")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            public double RapidSpeed { get; set; }

            [Category("MAIN")]
            [DisplayName("DEFAULT FEED RATE")]
            [TypeConverter(typeof(PositiveDoubleTypeConverter))]
            public double Feed { get; set; }

            [Category("MAIN")]
            [DisplayName("DEFAULT WORK PLANE")]
            public BeldeNia.ncMove.WorkingPlane WorkPlane { get; set; }

            [Category("LINEAR")]
            [DisplayName("RELATIVE COORRDINATES")]
            [Editor(typeof(CheckEditor), typeof(UITypeEditor))]
            public bool Relative { get; set; }

            [Category("ARCS")]
            [DisplayName("IJK TYPE")]
            public BeldeNia.ncMove.ArcType IJKType { get; set; }

            [Category("ARCS")]
            [DisplayName("AUTO DETECT TYPE")]
            [Editor(typeof(CheckEditor), typeof(UITypeEditor))]
            public bool IJKModeAutoDetect { get; set; }

            [Category("ARCS")]
            [DisplayName("AUTO CORRECTION")]
            [Editor(typeof(CheckEditor), typeof(UITypeEditor))]
            public bool CircularMoveCorrection { get; set; }

            public MainEdit(BeldeNia.ncMachineDef def)
            {
                this.Mode = def.Mode;
                this.CoordDef = def.CoordDef;
                this.RapidSpeed = def.DefaultRapidSpeed;
                this.Feed = def.DefaultFeedRate;
                this.WorkPlane = def.DefaultWorkPlane;
                this.Relative = def.XYZRelative;
                this.IJKType = def.IJKType;
                this.IJKModeAutoDetect = def.IJKModeAutoDetect;
                this.CircularMoveCorrection = def.CircularMoveCorrection;
            }

            /// <summary>
            /// Copies every field back into the passed definition and returns that same instance.
            /// </summary>
            public BeldeNia.ncMachineDef ncMachineDefConvert(BeldeNia.ncMachineDef def)
            {
                def.Mode = this.Mode;
                def.CoordDef = this.CoordDef;
                def.DefaultRapidSpeed = this.RapidSpeed;
                def.DefaultFeedRate = this.Feed;
                def.DefaultWorkPlane = this.WorkPlane;
                def.XYZRelative = this.Relative;
                // One Relative flag drives both XYZRelative and ABCRelative, while the constructor
                // reads only XYZRelative, so a round trip gives ABCRelative the XYZ value.
                def.ABCRelative = this.Relative;

                def.IJKType = this.IJKType;
                def.IJKModeAutoDetect = this.IJKModeAutoDetect;
                def.CircularMoveCorrection = this.CircularMoveCorrection;

                return def;
            }
        }

        /// <summary>
        /// Editor view of the home position: three linear coordinates and two rotations.
        /// </summary>
        public class HomeEdit
        {
            [Category("XYZ")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double X { get; set; }

            [Category("XYZ")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Y { get; set; }

            [Category("XYZ")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Z { get; set; }

            [Category("ROT")]
            [DisplayName("ROT1")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Rot1 { get; set; }

            [Category("ROT")]
            [DisplayName("ROT2")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Rot2 { get; set; }


            public HomeEdit(BeldeNia.ncMachineDef def)
            {
                this.X = def.HomePosXYZ.X;
                this.Y = def.HomePosXYZ.Y;
                this.Z = def.HomePosXYZ.Z;
                this.Rot1 = def.HomePosABC.X;
                this.Rot2 = def.HomePosABC.Y;
            }

            public BeldeNia.ncMachineDef ncMachineDefConvert(BeldeNia.ncMachineDef def)
            {
                def.HomePosXYZ = new BeldeNia.ncCoord(this.X, this.Y, this.Z);
                // Only two rotation values are edited, so the third component of HomePosABC is
                // always stored as 0.
                def.HomePosABC = new BeldeNia.ncCoord(this.Rot1, this.Rot2, 0.0);
                return def;
            }
        }


        /// <summary>
        /// Editor view of the per-axis and per-word conversion factors; Rot1 and Rot2 map to the A
        /// and B factors.
        /// </summary>
        public class ConversionsEdit
        {
            // XYZ factors
            [Category("XYZ")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double X { get; set; }

            [Category("XYZ")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Y { get; set; }

            [Category("XYZ")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Z { get; set; }

            // IJK factors
            [Category("IJK")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double I { get; set; }

            [Category("IJK")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double J { get; set; }

            [Category("IJK")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double K { get; set; }

            // ABC factors
            [Category("ROT")]
            [DisplayName("ROT1")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Rot1 { get; set; }

            [Category("ROT")]
            [DisplayName("ROT2")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Rot2 { get; set; }

            // Other factors
            [Category("OTHER")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double F { get; set; }

            [Category("OTHER")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double S { get; set; }

            [Category("OTHER")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double R { get; set; }

            [Category("OTHER")]
            [DisplayName("ANGLE")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Angle { get; set; }



            public ConversionsEdit(BeldeNia.ncMachineDef def)
            {
                this.X = def.ConversionFactorX;
                this.Y = def.ConversionFactorY;
                this.Z = def.ConversionFactorZ;
                this.I = def.ConversionFactorI;
                this.J = def.ConversionFactorJ;
                this.K = def.ConversionFactorK;
                this.Rot1 = def.ConversionFactorA;
                this.Rot2 = def.ConversionFactorB;
                this.F = def.ConversionFactorF;
                this.S = def.ConversionFactorS;
                this.R = def.ConversionFactorR;
                this.Angle = def.ConversionFactorAngle;
            }

            /// <summary>
            /// Writes each factor back into the passed definition and returns that same instance.
            /// </summary>
            public BeldeNia.ncMachineDef ncMachineDefConvert(BeldeNia.ncMachineDef def)
            {
                def.ConversionFactorX = this.X;
                def.ConversionFactorY = this.Y;
                def.ConversionFactorZ = this.Z;
                def.ConversionFactorI = this.I;
                def.ConversionFactorJ = this.J;
                def.ConversionFactorK = this.K;
                def.ConversionFactorA = this.Rot1;
                def.ConversionFactorB = this.Rot2;
                def.ConversionFactorF = this.F;
                def.ConversionFactorS = this.S;
                def.ConversionFactorR = this.R;
                def.ConversionFactorAngle = this.Angle;
                return def;
            }

        }

        /// <summary>
        /// Editor view of the reference shift and the active offset table; as a collection it also
        /// holds custom properties, which its own GetProperties appends to the fixed ones.
        /// </summary>
        public class OffsetsEdit : CollectionBase, ICustomTypeDescriptor
        {
            
            [Category("		REFRENCE POSITION")]
            [DisplayName("X")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Xref { get; set; }

            [Category("		REFRENCE POSITION")]
            [DisplayName("Y")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Yref { get; set; }

            [Category("		REFRENCE POSITION")]
            [DisplayName("Z")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Zref { get; set; }

            [Category("		REFRENCE POSITION")]
            [DisplayName("ROT1")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Rot1ref { get; set; }

            [Category("		REFRENCE POSITION")]
            [DisplayName("ROT2")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Rot2ref { get; set; }

            /// <summary>
            /// Its choices come from the list that OffstetsEditUpdateAttributes hands to this
            /// property's converter.
            /// </summary>
            [Category("	ACTIVE OFFSET")]
            [DisplayName("ACTIVE OFFSET")]
            [TypeConverter(typeof(DropDownListTypeConverter))]
            public string ActiveOffset { get; set; }
            


            /// <summary>
            /// ActiveOffset takes the name of the first table marked Active; if none is active it
            /// stays null.
            /// </summary>
            public OffsetsEdit(BeldeNia.ncMachineDef def)
            {
                this.Xref = def.ReferenceShift.XYZ.X;
                this.Yref = def.ReferenceShift.XYZ.Y;
                this.Zref = def.ReferenceShift.XYZ.Z;
                this.Rot1ref = def.ReferenceShift.ABC.X;
                this.Rot2ref = def.ReferenceShift.ABC.Y;
                for (int i = 0; i < def.OffsetTables.Count(); i++)
                { 
                    if (def.OffsetTables[i].Active)
                    {
                        this.ActiveOffset = def.OffsetTables[i].Name;
                        break;
                    }

                }
            }
        
            /// <summary>
            /// Writes the reference shift into the passed definition, with the third rotation fixed
            /// at 0, and returns that same instance.
            /// </summary>
            public BeldeNia.ncMachineDef ncMachineDefConvert(BeldeNia.ncMachineDef def)
            {
                def.ReferenceShift.XYZ = new BeldeNia.ncCoord(this.Xref, this.Yref, this.Zref);
                def.ReferenceShift.ABC = new BeldeNia.ncCoord(this.Rot1ref, this.Rot2ref, 0.0);
                for (int i = 0; i < def.OffsetTables.Count(); i++)
                {
                    // Every table whose name equals ActiveOffset becomes active and all others
                    // inactive. Two tables sharing that name both end up active, and a null or
                    // unmatched name leaves every table inactive.
                    if (def.OffsetTables[i].Name == this.ActiveOffset) { def.OffsetTables[i].Active = true; } else { def.OffsetTables[i].Active = false; }

                }

                return def;
            }

            public void Add(CustomProperty Value)
            {
                List.Add(Value);
            }

            /// <summary>
            /// The getter casts the stored item, so an element that is not a CustomProperty throws
            /// InvalidCastException.
            /// </summary>
            public CustomProperty this[int index]
            {
                get
                {
                    return (CustomProperty)List[index];
                }
                set
                {
                    List[index] = value;
                }
            }
            /// <summary>
            /// These ICustomTypeDescriptor members pass true as the last argument so that
            /// TypeDescriptor uses the default, reflection-based description instead of calling
            /// back into this object, which would recurse.
            /// </summary>
            public String GetClassName()
            {
                return TypeDescriptor.GetClassName(this, true);
            }
            public AttributeCollection GetAttributes()
            {
                return TypeDescriptor.GetAttributes(this, true);
            }
            public String GetComponentName()
            {
                return TypeDescriptor.GetComponentName(this, true);
            }
            public TypeConverter GetConverter()
            {
                return TypeDescriptor.GetConverter(this, true); ;
            }
            public EventDescriptor GetDefaultEvent()
            {
                return TypeDescriptor.GetDefaultEvent(this, true);
            }
            public PropertyDescriptor GetDefaultProperty()
            {
                return TypeDescriptor.GetDefaultProperty(this, true);
            }
            public object GetEditor(Type editorBaseType)
            {
                return TypeDescriptor.GetEditor(this, editorBaseType, true);
            }
            public EventDescriptorCollection GetEvents(Attribute[] attributes)
            {
                return TypeDescriptor.GetEvents(this, attributes, true);
            }
            public EventDescriptorCollection GetEvents()
            {
                return TypeDescriptor.GetEvents(this, true);
            }
            public PropertyDescriptorCollection GetProperties()
            {
                return TypeDescriptor.GetProperties(this, true);
            }
            /// <summary>
            /// Every descriptor, including the custom ones, reads and writes values on this
            /// collection object.
            /// </summary>
            public Object GetPropertyOwner(PropertyDescriptor pd)
            {
                return this;
            }

            // This method does the real work.  For each custom property it
            // creates a CustomPropertyDescriptor instance and puts it in
            // the returned PropertyDescriptorCollection
            public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                // The fixed properties are filtered by the requested attributes; the custom ones
                // are built with a DoubleTypeConverter attribute added to them.
                List<Attribute> listAttributes = attributes.ToList();
                // attributes must not be null, since ToList is called on it. Each custom entry
                // receives the requested attributes plus a DoubleTypeConverter, while the fixed
                // properties get only the filter.
                listAttributes.Add(new TypeConverterAttribute(typeof(DoubleTypeConverter)));
                Attribute[] customAttributes = listAttributes.ToArray();

                // Get the default collection
                PropertyDescriptorCollection orig = TypeDescriptor.GetProperties(this, attributes, true);

                // Copy over all of the original properties
                PropertyDescriptor[] origDescriptors = new PropertyDescriptor[Count + orig.Count];
                // The array is sized for both sets: with 8 fixed properties and Count = 2, it
                // holds 10 entries, and the custom ones go to indices 8 and 9.
                for (int i = 0; i < orig.Count; i++)
                {
                    origDescriptors[i] = orig[i];
                }

                // Now create PropertyDescriptors to represent the custom properties
                for (int i = 0; i < Count; i++)
                {
                    // The indexer casts each stored item, so the collection must contain only
                    // CustomProperty objects.
                    CustomProperty Value = this[i];
                    origDescriptors[orig.Count + i] = new CustomPropertyDescriptor(ref Value, customAttributes);
                }

                // Return the new collection
                return new PropertyDescriptorCollection(origDescriptors);
            }


        }

        /// <summary>
        /// Editor view of part positioning: a translation, a rotation and a centering type for each
        /// axis.
        /// </summary>
        public class PartEdit
        {

            // XYZ translation
            [Category("TRANSLATION")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double X { get; set; }

            [Category("TRANSLATION")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Y { get; set; }

            [Category("TRANSLATION")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double Z { get; set; }

            // ABC rotation
            [Category("	ROTATION")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double RX { get; set; }

            [Category("	ROTATION")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double RY { get; set; }

            [Category("	ROTATION")]
            [TypeConverter(typeof(DoubleTypeConverter))]
            public double RZ { get; set; }

            // Centering type
            [Category("CENTERING")]
            [DisplayName("X")]
            public BeldeNia.ncPartPos.CenteringType CX { get; set; }

            [Category("CENTERING")]
            [DisplayName("Y")]
            public BeldeNia.ncPartPos.CenteringType CY { get; set; }

            [Category("CENTERING")]
            [DisplayName("Z")]
            public BeldeNia.ncPartPos.CenteringType CZ { get; set; }

            /// <summary>
            /// Reads through def.PartPositioning, so it must be non-null.
            /// </summary>
            public PartEdit(BeldeNia.ncMachineDef def)
            {
                this.X = def.PartPositioning.Translation.X;
                this.Y = def.PartPositioning.Translation.Y;
                this.Z = def.PartPositioning.Translation.Z;
                this.RX = def.PartPositioning.Rotation.X;
                this.RY = def.PartPositioning.Rotation.Y;
                this.RZ = def.PartPositioning.Rotation.Z;
                this.CX = def.PartPositioning.CenteringTypeX;
                this.CY = def.PartPositioning.CenteringTypeY;
                this.CZ = def.PartPositioning.CenteringTypeZ;
            }

            /// <summary>
            /// Replaces the translation and rotation with new coordinates, sets the three centering
            /// types and returns the same definition instance.
            /// </summary>
            public BeldeNia.ncMachineDef ncMachineDefConvert(BeldeNia.ncMachineDef def)
            {
                def.PartPositioning.Translation = new BeldeNia.ncCoord(this.X, this.Y, this.Z);
                def.PartPositioning.Rotation = new BeldeNia.ncCoord(this.RX, this.RY, this.RZ);
                def.PartPositioning.CenteringTypeX = this.CX;
                def.PartPositioning.CenteringTypeY = this.CY;
                def.PartPositioning.CenteringTypeZ = this.CZ;
                return def;
            }
        }
    }
}
