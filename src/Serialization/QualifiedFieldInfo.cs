/*
 * Presents a reflected field under a qualified name. The name is made of the type name passed in,
 * a plus sign, and the field's own name. Each of its other overrides forwards to the wrapped
 * field, so reading, writing, attributes, handle and field type behave as the original does. Only
 * Name differs.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace TalraZo.System.Runtime.Serialization
{
	/// <summary>
	/// Wraps a <see cref="FieldInfo" /> and qualifies its name with
	/// the name of the declaring type, separated by '+'.
	/// </summary>
	internal sealed class QualifiedFieldInfo : FieldInfo
	{
		private FieldInfo field;
		private string name;

		internal QualifiedFieldInfo( FieldInfo field, string typeName )
		{
			this.field = field;
			// For example, typeName "Base" and field "count" give "Base+count". The name is built
			// once here and then returned by every Name read.
			name = typeName + "+" + field.Name;
		}

		public override object[] GetCustomAttributes( bool inherit )
		{
			return field.GetCustomAttributes( inherit );
		}

		public override object[] GetCustomAttributes( Type attributeType, bool inherit )
		{
			return field.GetCustomAttributes( attributeType, inherit );
		}

		public override object GetValue( object obj )
		{
			return field.GetValue( obj );
		}

		public override bool IsDefined( Type attributeType, bool inherit )
		{
			return field.IsDefined( attributeType, inherit );
		}

		public override void SetValue( object obj, object value, BindingFlags invokeAttr, Binder binder, CultureInfo culture )
		{
			field.SetValue( obj, value, invokeAttr, binder, culture );
		}

		public override FieldAttributes Attributes
		{
			get { return field.Attributes; }
		}

		public override Type DeclaringType
		{
			get { return field.DeclaringType; }
		}

		public override RuntimeFieldHandle FieldHandle
		{
			get { return field.FieldHandle; }
		}

		public override Type FieldType
		{
			get { return field.FieldType; }
		}

		public override string Name
		{
			get { return name; }
		}

		public override Type ReflectedType
		{
			get { return field.ReflectedType; }
		}
	}
}
