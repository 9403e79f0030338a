/*
 * Placed on a base class, names one derived type that JSON can be read as: the concrete Type, the
 * TypeName value selecting it and the TypeNameProperty holding that value. Several may be stacked,
 * and IsDefault marks the one used when no TypeName matches. Every argument except isDefault must
 * be non-null.
 */
using System;

namespace galveRio.Common.Contracts
{
	/// <summary>
	/// Используется при сериализации в JSON для указания производных типов
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	internal class KnownDerivedTypeAttribute : Attribute
	{
		public KnownDerivedTypeAttribute(Type type, string typeName, string typeNameProperty)
			: this(type, typeName, typeNameProperty, false)
		{
		}
		public KnownDerivedTypeAttribute(Type type, string typeName, string typeNameProperty, bool isDefault)
		{
			Type = type ?? throw new ArgumentNullException(nameof(type));
			TypeName = typeName ?? throw new ArgumentNullException(nameof(typeName));
			TypeNameProperty = typeNameProperty ?? throw new ArgumentNullException(nameof(typeNameProperty));
			IsDefault = isDefault;
		}

		public Type Type { get; }

		public string TypeName { get; }

		public string TypeNameProperty { get; }

		public bool IsDefault { get; }
	}
}
