/*
 * Reads the Description attribute text on an enum member through reflection.
 */
namespace PelsaRo.Utilities
{
	public static class EnumExtensions
	{
		public static string? GetDescription(this Enum value)
		{
			Type type = value.GetType();
			string? name = Enum.GetName(type, value);

			if(name != null)
			{
				System.Reflection.FieldInfo field = type.GetField(name);

				if(field != null)
				{

					if(Attribute.GetCustomAttribute(field,
						typeof(System.ComponentModel.DescriptionAttribute)) is System.ComponentModel.DescriptionAttribute attr)
					{
						return attr.Description;
					}
				}
			}

			// Null when the value has no single member name, such as an undefined number, or the
			// member lacks the attribute.
			return null;
		}
	}
}
