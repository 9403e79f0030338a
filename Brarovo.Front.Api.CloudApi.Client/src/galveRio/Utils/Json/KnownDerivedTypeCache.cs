/*
 * Caches the KnownDerivedTypeAttribute set found by reflection for each type and inherit flag, so
 * converters do not reflect on every read. A lazily created singleton holds a concurrent
 * dictionary. Get computes an entry on the first request and stores null for types without the
 * attribute, so misses are cached too.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using galveRio.Common.Contracts;

namespace galveRio.Utils.Json
{
	internal class KnownDerivedTypeCache
	{
		/// <summary>
		/// With the volatile field, the outer check skips the lock once the instance exists, and
		/// the inner check stops two threads from both creating one.
		/// </summary>
		private static volatile KnownDerivedTypeCache instance;
		private static readonly object syncRoot = new object();

		public static KnownDerivedTypeCache Instance
		{
			get
			{
				if (instance == null)
				{
					lock (syncRoot)
					{
						if (instance == null)
						{
							instance = new KnownDerivedTypeCache();
						}
					}
				}

				return instance;
			}
		}

		/// <summary>
		/// Has no Equals override, so dictionary lookups compare Type and Inherit through default
		/// field-wise struct equality.
		/// </summary>
		readonly struct Key
		{
			public Key(Type type, bool inherit)
			{
				Type = type ?? throw new ArgumentNullException(nameof(type));
				Inherit = inherit;
			}

			public Type Type { get; }

			public bool Inherit { get; }
		}

		public readonly struct Value
		{
			public Value(string typeNameProperty, KnownDerivedTypeAttribute[] attributes)
			{
				TypeNameProperty = typeNameProperty ?? throw new ArgumentNullException(nameof(typeNameProperty));
				Attributes = attributes ?? throw new ArgumentNullException(nameof(attributes));
			}

			public string TypeNameProperty { get; }

			public KnownDerivedTypeAttribute[] Attributes { get; }
		}

		private readonly ConcurrentDictionary<Key, Value?> knownTypes = new ConcurrentDictionary<Key, Value?>();

		public Value? Get(Type type, bool inherit)
		{
			if (type == null)
			{
				throw new ArgumentNullException(nameof(type));
			}

			var key = new Key(type, inherit);
			return knownTypes.GetOrAdd(key, x =>
			{
				var attributes = x.Type.GetTypeInfo().GetCustomAttributes<KnownDerivedTypeAttribute>(x.Inherit).ToArray();
				// Every attribute on a type must share one TypeNameProperty, otherwise an
				// ArgumentException is thrown. GetOrAdd stores nothing when the factory throws, so
				// this check runs again on each call.
				if (attributes.Select(y => y.TypeNameProperty).Distinct().Count() > 1)
				{
					throw new ArgumentException("KnowDerivedTypeAttributes has different TypeNameProperties");
				}
				// TypeNameProperty is taken from the first attribute, which the check above makes
				// representative of all of them.
				return attributes.Length == 0 ? null : (Value?)new Value(attributes[0].TypeNameProperty, attributes);
			});
		}
	}
}
