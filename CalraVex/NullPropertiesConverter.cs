/*
 * Serializes objects one way for JavaScriptSerializer by copying each public property with a
 * non-null value into a name-to-value dictionary, leaving out ScriptIgnore properties;
 * deserializing throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web.Script.Serialization;

namespace CalraVex
{
	/// <summary>
	/// Skips null properties when serializing an object.
	/// </summary>
	public class NullPropertiesConverter : JavaScriptConverter
	{
		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			throw new NotSupportedException();
		}

		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			var jsonMessageData = new Dictionary<string, object>();
			foreach (PropertyInfo property in obj.GetType().GetProperties())
			{
				// Inherited ScriptIgnore attributes also count, because the second argument
				// searches the property's base declarations.
				bool isScriptPropertyIgnored = property.IsDefined(typeof(ScriptIgnoreAttribute), true);
				object value = property.GetValue(obj, BindingFlags.Public, null, null, null);
				if (value != null && !isScriptPropertyIgnored)
				{
					jsonMessageData.Add(property.Name, value);
				}
			}

			return jsonMessageData;
		}

		public override IEnumerable<Type> SupportedTypes
		{
			// Claims every type in this converter's own assembly, so registering it changes
			// serialization for all of them.
			get { return GetType().Assembly.GetTypes(); }
		}
	}
}
