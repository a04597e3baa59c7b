using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace ZalbeNor
{
    /// <summary>
    /// A type descriptor that answers with some properties replaced, matched by name.
    /// </summary>
    public class PropertyOverridingTypeDescriptor : CustomTypeDescriptor
    {
        private readonly Dictionary<string, PropertyDescriptor> overrides = new Dictionary<string, PropertyDescriptor>();

        public PropertyOverridingTypeDescriptor(ICustomTypeDescriptor parent) : base(parent)
        {
        }

        public void OverrideProperty(PropertyDescriptor property)
        {
            overrides[property.Name] = property;
        }

        public override PropertyDescriptorCollection GetProperties()
        {
            return GetProperties(null);
        }

        /// <summary>
        /// The filter runs on the replaced properties, so an override can show a property that is
        /// declared hidden, and hide one that is declared shown.
        /// </summary>
        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            IEnumerable<PropertyDescriptor> properties = base.GetProperties().Cast<PropertyDescriptor>()
                .Select(p => overrides.TryGetValue(p.Name, out PropertyDescriptor replaced) ? replaced : p);
            if (attributes != null)
            {
                properties = properties.Where(p => attributes.All(filter =>
                {
                    Attribute own = p.Attributes[filter.GetType()];
                    return own == null ? filter.IsDefaultAttribute() : filter.Match(own);
                }));
            }
            return new PropertyDescriptorCollection(properties.ToArray());
        }
    }

    /// <summary>
    /// Hands the given descriptor out for the instance it is added to.
    /// </summary>
    public class TypeDescriptorOverridingProvider : TypeDescriptionProvider
    {
        private readonly ICustomTypeDescriptor descriptor;

        public TypeDescriptorOverridingProvider(ICustomTypeDescriptor descriptor)
        {
            this.descriptor = descriptor;
        }

        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance)
        {
            return descriptor;
        }
    }

    /// <summary>
    /// One row of a collection shown in the grid: a name, a value and a category.
    /// </summary>
    public class CustomProperty
    {
        public string Name;
        public object Value;
        public string Category;

        public CustomProperty(string name, object value, string category)
        {
            Name = name;
            Value = value;
            Category = category;
        }
    }

    /// <summary>
    /// Reads and writes a CustomProperty as a grid row.
    /// </summary>
    public class CustomPropertyDescriptor : PropertyDescriptor
    {
        private readonly CustomProperty property;

        public CustomPropertyDescriptor(ref CustomProperty property, Attribute[] attributes) : base(property.Name, attributes)
        {
            this.property = property;
        }

        public override string Category => property.Category;
        public override Type ComponentType => typeof(CustomProperty);
        public override bool IsReadOnly => false;
        public override Type PropertyType => property.Value.GetType();

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override object GetValue(object component)
        {
            return property.Value;
        }

        public override void ResetValue(object component)
        {
        }

        public override void SetValue(object component, object value)
        {
            property.Value = value;
            OnValueChanged(component, EventArgs.Empty);
        }

        public override bool ShouldSerializeValue(object component)
        {
            return false;
        }
    }
}
