/*
 * Compiles reflected property accessors into typed delegates and matches model properties to
 * getters on other types. Each Make method closes a private generic helper over the declaring and
 * value types, then binds a strongly typed getter or setter as the helper's first argument. The
 * returned delegate therefore takes plain object targets and needs no reflection per call.
 * GetRelatedProperties caches getter-only MetaProperty maps per type in a shared concurrent
 * dictionary.
 */
using System;
using System.Linq;
using System.Data;
using System.Reflection;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Gluon.Model
{
	internal static class MetaSupport
	{
		static readonly MethodInfo CallIsDefaultValueOpenGenericMethod = typeof(MetaSupport).GetTypeInfo().GetDeclaredMethod(nameof(CallIsDefaultValue));
		static readonly MethodInfo CallGetValueOpenGenericMethod = typeof(MetaSupport).GetTypeInfo().GetDeclaredMethod(nameof(CallGetValue));
		static readonly MethodInfo CallSetValueFromRecordOpenGenericMethod = typeof(MetaSupport).GetTypeInfo().GetDeclaredMethod(nameof(CallSetValueFromRecord));

		/// <summary>
		/// Two concurrent callers may both build a map for the same type; TryAdd keeps the first,
		/// and the other thread uses its own equivalent map for that call.
		/// </summary>
		static ConcurrentDictionary<Type, Dictionary<string, MetaProperty>> propertiesByType = new ConcurrentDictionary<Type, Dictionary<string, MetaProperty>>();

		/// <summary>
		/// Holds the typed setter and the adapter reader as one object, so both can be bound as the
		/// single first argument of CallSetValueFromRecord.
		/// </summary>
		class SetValueFromRecordArgs<TDeclaringType, TValue>
		{
			public Action<TDeclaringType, TValue> Setter;
			public Func<IDataReader, int, TValue> RecordGetter;

			public SetValueFromRecordArgs(Action<TDeclaringType, TValue> setter, Func<IDataReader, int, TValue> recordGetter)
			{
				Setter = setter;
				RecordGetter = recordGetter;
			}
		}

		public static bool IsValidProperty(PropertyInfo property)
		{
			if (property == null) throw new ArgumentNullException(nameof(property));

			// A property passes only if it is not an indexer and has public instance get and set
			// accessors, so a private setter or a static property fails.
			return property.GetIndexParameters().Length == 0 &&
				property.GetMethod != null &&
				property.GetMethod.IsPublic &&
				!property.GetMethod.IsStatic &&
				property.SetMethod != null &&
				property.SetMethod.IsPublic &&
				!property.SetMethod.IsStatic;
		}

		// Make a delegate that boxes the value and provides default implementation for value types by using delegate generic arguments
		public static Func<object, bool> MakeIsDefaultValueDelegate(PropertyInfo property)
		{
			if (property == null) throw new ArgumentNullException(nameof(property));

			var getter = property.GetMethod;
			var declaringType = getter.DeclaringType;
			var valueType = property.PropertyType;
			var delegateType = typeof(Func<,>).MakeGenericType(declaringType, valueType);
			var getterDelegate = getter.CreateDelegate(delegateType);

			// CreateDelegate with a target binds getterDelegate to the helper's first parameter,
			// leaving a Func<object, bool> over the entity.
			return (Func<object, bool>)CallIsDefaultValueOpenGenericMethod
				.MakeGenericMethod(declaringType, valueType)
				.CreateDelegate(typeof(Func<object, bool>), getterDelegate);
		}

		static bool CallIsDefaultValue<TDeclaringType, TValue>(Func<TDeclaringType, TValue> getter, object target)
		{
			// Equals compares boxed values, so an int property holding 0, or a reference property
			// holding null, counts as default; a target that is not a TDeclaringType throws
			// InvalidCastException.
			return Equals(getter((TDeclaringType)target), default(TValue));
		}

		// Make a delegate that boxes the value
		public static Func<object, object> MakeGetValueDelegate(PropertyInfo property)
		{
			if (property == null) throw new ArgumentNullException(nameof(property));

			var getter = property.GetMethod;
			var declaringType = getter.DeclaringType;
			var valueType = getter.ReturnType;
			var delegateType = typeof(Func<,>).MakeGenericType(declaringType, valueType);
			var getterDelegate = getter.CreateDelegate(delegateType);

			return (Func<object, object>)CallGetValueOpenGenericMethod
				.MakeGenericMethod(declaringType, valueType)
				.CreateDelegate(typeof(Func<object, object>), getterDelegate);
		}

		static object CallGetValue<TDeclaringType, TValue>(Func<TDeclaringType, TValue> getter, object target)
		{
			return getter((TDeclaringType)target);
		}

		// Make a delegate that unboxes the value and calls the property setter
		public static Action<object, DatabaseContext, IDataReader, int> MakeSetValueFromRecordDelegate(PropertyInfo property, IPropertyAdapter adapter)
		{
			if (property == null) throw new ArgumentNullException(nameof(property));
			if (adapter == null) throw new ArgumentNullException(nameof(adapter));

			var setter = property.SetMethod;
			var declaringType = setter.DeclaringType;
			var valueType = property.PropertyType;

			var delegateType = typeof(Action<,>).MakeGenericType(declaringType, valueType);
			var setterDelegate = setter.CreateDelegate(delegateType);

			var recordSetterDelegateType = typeof(Func<,,>).MakeGenericType(typeof(IDataReader), typeof(int), property.PropertyType);
			// ReadFromBackend is looked up by name on the adapter's concrete type and bound to the
			// adapter; its return type must equal the property type, or CreateDelegate throws
			// ArgumentException.
			var recordSetterDelegate = adapter.GetType().GetMethod(nameof(IPropertyAdapter<bool>.ReadFromBackend)).CreateDelegate(recordSetterDelegateType, adapter);

			var argsType = typeof(SetValueFromRecordArgs<,>).MakeGenericType(declaringType, valueType);
			var args = Activator.CreateInstance(argsType, setterDelegate, recordSetterDelegate);

			return (Action<object, DatabaseContext, IDataReader, int>)CallSetValueFromRecordOpenGenericMethod
				.MakeGenericMethod(declaringType, valueType)
				.CreateDelegate(typeof(Action<object, DatabaseContext, IDataReader, int>), args);
		}

		static void CallSetValueFromRecord<TDeclaringType, TValue>(SetValueFromRecordArgs<TDeclaringType, TValue> args, object target, DatabaseContext pc, IDataReader record, int index)
		{
            args.Setter((TDeclaringType)target, args.RecordGetter(record, index));
		}

		public struct RelatedProperty
		{
			public MetaProperty Property;
			public MetaProperty Related;
		}

		/// <summary>
		/// Runs as an iterator, so the null checks and the cache fill happen only when enumeration
		/// starts, and a missing property throws only when it is reached.
		/// </summary>
		public static IEnumerable<RelatedProperty> GetRelatedProperties(Type type, IEnumerable<MetaProperty> properties)
		{
			if (type == null) throw new ArgumentNullException(nameof(type));
			if (properties == null) throw new ArgumentNullException(nameof(properties));

			var info = new MetaPropertyBuildInfo { Flags = MetaPropertyFlags.GenerateGetterOnly };

			Dictionary<string, MetaProperty> getters;
			if (!propertiesByType.TryGetValue(type, out getters))
			{
				// ToDictionary keys by property name and throws ArgumentException if two public
				// getters share a name; every entry shares the same build info.
				getters = type.GetRuntimeProperties()
					.Where(x => x.GetMethod != null && x.GetMethod.IsPublic && !x.GetMethod.IsStatic)
					.Select(x => new MetaProperty(x, info))
					.ToDictionary(x => x.Name);

				propertiesByType.TryAdd(type, getters);
			}

			foreach (var p in properties)
			{
				MetaProperty mp;
				// The property's own name is tried first, then its backend name when that differs,
				// so Name Id with backend name user_id tries Id and then user_id.
				if (!getters.TryGetValue(p.Name, out mp))
				{
					if (p.BackendName != p.Name)
					{
						if (!getters.TryGetValue(p.BackendName, out mp))
							throw new ModelException($"can't find property '{p.Name}' or '{p.BackendName}' on type {type}");
					}
					else
						throw new ModelException($"can't find property '{p.Name}' on type {type}");
				}

				yield return new RelatedProperty
				{
					Property = p,
					Related = mp
				};
			}
		}
	}
}
