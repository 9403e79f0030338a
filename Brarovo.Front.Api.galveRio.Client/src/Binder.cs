/*
 * Resolves type names during deserialization by loading the named assembly and looking the type up
 * there, through a single shared instance.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Brarovo.Front.Api.galveRio.Client
{
    /// <summary>
    /// Binder для десериализации объектов.
    /// </summary>
    public sealed class Binder : SerializationBinder
    {
        #region Properties

        /// <summary>
        /// Привязка объектов. 
        /// </summary>
        public static readonly SerializationBinder Instance = new Binder();

        #endregion

        #region Constructors

        /// <summary>
        /// Private, so Instance is the only object of this type.
        /// </summary>
        private Binder()
        {
        }

        #endregion

        #region Methods

        /// <inheritdoc />
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Assembly.Load throws if the assembly cannot be found, while GetType returns null for
            // an unknown type name.
            return Assembly.Load(assemblyName).GetType(typeName);
        }

        #endregion
    }
}
