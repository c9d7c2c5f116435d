/*
 * Collects fluent settings for one reflected property and turns them into a MetaProperty. Each
 * setting method stores a flag or value and returns the builder for chaining. Build then combines
 * the flags, resolves the adapter and validates the property. Calls may come in any order, and a
 * later call overwrites an earlier one.
 */
using System;
using System.Reflection;

namespace Gluon.Model
{
	public class MetaPropertyBuilder
	{
		string backendName;
		bool isRequired;
		bool isBackendGenerated;
		bool isBackendGeneratedOnly;
		bool isIgnored;
		bool isPrimaryKey;
		IPropertyAdapter adapter;

		public MetaPropertyBuilder(PropertyInfo property)
		{
			if (property == null) throw new ArgumentNullException(nameof(property));

			Property = property;
		}

		public PropertyInfo Property { get; }

		public MetaPropertyBuilder BackendName(string backendName)
		{
			if (backendName == null) throw new ArgumentNullException(nameof(backendName));

			this.backendName = backendName;
			return this;
		}

		public MetaPropertyBuilder Ignore(bool isIgnored = true)
		{
			this.isIgnored = isIgnored;
			return this;
		}

		public MetaPropertyBuilder Required(bool isRequired = true)
		{
			this.isRequired = isRequired;
			return this;
		}

		public MetaPropertyBuilder BackendGenerated(bool isBackendGenerated = true)
		{
			this.isBackendGenerated = isBackendGenerated;
			return this;
		}

		public MetaPropertyBuilder BackendGeneratedOnly(bool isBackendGeneratedOnly = true)
		{
			this.isBackendGeneratedOnly = isBackendGeneratedOnly;
			return this;
		}

		public MetaPropertyBuilder IsPrimaryKey(bool isPrimaryKey = true)
		{
			this.isPrimaryKey = isPrimaryKey;
			return this;
		}

		public MetaPropertyBuilder HasAdapter<TProperty>(IPropertyAdapter<TProperty> adapter)
		{
			if (adapter == null) throw new ArgumentNullException(nameof(adapter));
			// The match is exact, so an int adapter is rejected for an int? property.
			if (typeof(TProperty) != Property.PropertyType) throw new ArgumentException("Adapter's generic type argument doesn't match property type");

			this.adapter = adapter;
			return this;
		}

		public MetaProperty Build(ModelBuildOptions options)
		{
			// Ignoring is checked before validity, so an ignored indexer or read-only property is
			// skipped without error, but an ignored primary key is rejected.
			if (isIgnored)
			{
				if (isPrimaryKey) throw new InvalidOperationException($"Property '{Property.Name}' of {Property.DeclaringType} is part of a primary key and can't be ignored");

				return null;
			}

			if (!MetaSupport.IsValidProperty(Property)) throw new ArgumentException($"Property '{Property.Name}' of {Property.DeclaringType} is an indexer or is missing get/set instance accessors");

			// BackendName stays null if the BackendName method was never called, and
			// BackendGenerated maps to the on-insert flag. An explicit adapter wins over the
			// options lookup, which throws ModelException when no adapter is registered for the
			// type.
			var info = new MetaPropertyBuildInfo
			{
				BackendName = backendName,
				Flags =
					(isRequired ? MetaPropertyFlags.IsRequired : MetaPropertyFlags.None) |
					(isBackendGenerated ? MetaPropertyFlags.IsBackendGeneratedOnInsert : MetaPropertyFlags.None) |
					(isBackendGeneratedOnly ? MetaPropertyFlags.IsBackendGeneratedOnly : MetaPropertyFlags.None) |
					(isPrimaryKey ? MetaPropertyFlags.IsPrimaryKey : MetaPropertyFlags.None),
				Adapter = adapter ?? options.GetPropertyAdapter(Property.PropertyType)
			};

			return new MetaProperty(Property, info);
		}
	}
}
