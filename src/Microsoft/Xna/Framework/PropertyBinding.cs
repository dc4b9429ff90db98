/*
 * Wraps an object and one of its reflected properties so callers can write or read that property
 * without knowing its type. Reads come back as a float, a string or a cast value. Each read
 * returns a fallback (0, null or the default given) when the property or source is null, while
 * IsValid checks only the source.
 */
using System;
using System.Reflection;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
	public struct PropertyBinding
	{
		private object source;
		private PropertyInfo property;

		public PropertyBinding(object _source, PropertyInfo _property)
		{
			source = _source;
			property = _property;
		}

		public void SetValue<T>(T result) where T : struct
		{
			object value = null;

			if (property != null)
			{
				if (typeof(T) == property.PropertyType)
					value = result;
				else
					value = Convert.ChangeType(result, property.PropertyType, CultureInfo.InvariantCulture);
				property.SetValue(source, value, null);
			}
		}

		public float GetValue()
		{
			if (property == null || source == null)
				return 0;

			object value = property.GetValue(source, null);

			// Booleans read as 1 or 0, floats and ints as their own value, and any other property
			// type as 0.
			if (property.PropertyType == typeof(bool))
				return (bool)value ? 1.0f : 0.0f;
			else if (property.PropertyType == typeof(float))
				return (float)value;
			else if (property.PropertyType == typeof(int))
				return (Int32)value;
			else
				return 0;
		}

		public bool IsValid
		{
			get
			{
				return source != null;
			}
		}

		public string GetValueAsString()
		{
			if (property == null || source == null)
				return null;

			return property.GetValue(source, null).ToString();
		}

		public C GetValueAs<C>() where C : class
		{
			return GetValueAs(default(C));
		}

		public C GetValueAs<C>(C defVal)
		{
			if (property == null || source == null)
				return defVal;

			return (C)property.GetValue(source, null);
		}
	}
}
