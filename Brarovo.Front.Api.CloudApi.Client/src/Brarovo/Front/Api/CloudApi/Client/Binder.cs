/*
 * Resolves a serialized type name by loading the named assembly and looking the type up in it; a
 * single shared instance is exposed.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.CloudApi.Client
{
    public sealed class Binder : SerializationBinder
	{
		private Binder() { }

		public static readonly SerializationBinder Instance = new Binder();

		public override Type BindToType(string assemblyName, string typeName) => Assembly.Load(assemblyName).GetType(typeName);
	}
}
