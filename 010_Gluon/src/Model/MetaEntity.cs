using System;
using System.Collections.Generic;
using System.Linq;

namespace Gluon.Model
{
    /// <summary>
    /// Describes an entity domain object.
    /// </summary>
    public class MetaEntity
    {
        private readonly string backendName;
        private readonly Lazy<Dictionary<string, MetaProperty>> propertiesByName;
        private readonly Lazy<Dictionary<string, MetaProperty>> propertiesByBackendName;
        private readonly Lazy<MetaProperty[]> persistentProperties;
        private readonly Lazy<MetaProperty[]> generatedProperties;

        /// <summary>
        /// Instantiates a new <see cref="MetaEntity"/>.
        /// </summary>
        /// <param name="type">The entity type.</param>
        /// <param name="info">Build info containing the initializer data.</param>
        public MetaEntity(Type type, MetaEntityBuildInfo info)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));

            if (info == null)
                throw new ArgumentNullException(nameof(info));

            EntityType = type;
            Properties = info.Properties;
            PrimaryKey = info.PrimaryKey;
            IgnoreMissingProperties = info.IgnoreMissingProperties;
            backendName = info.BackendName;
            // ToDictionary throws when two properties have the same name, the first time a lookup
            // runs, not at construction.
            propertiesByName = new Lazy<Dictionary<string, MetaProperty>>(() => Properties.ToDictionary(x => x.Name));
            // Two properties with the same backend name make the first backend-name lookup throw
            // ArgumentException.
            propertiesByBackendName = new Lazy<Dictionary<string, MetaProperty>>(() => Properties.ToDictionary(x => x.BackendName));
            // The lookups are built lazily once and then cached; Properties must not change after
            // construction.
            persistentProperties = new Lazy<MetaProperty[]>(() => Properties.Where(x => x.IsPersistent).ToArray());
            generatedProperties = new Lazy<MetaProperty[]>(() => Properties.Where(x => x.IsBackendGenerated).ToArray());
        }


        /// <summary>
        /// Gets the entity type.
        /// </summary>
        public Type EntityType { get; }

        /// <summary>
        /// Gets the primary key of the entity.
        /// </summary>
        public MetaPrimaryKey PrimaryKey { get; }

        /// <summary>
        /// Gets the entity properties.
        /// </summary>
        public IReadOnlyList<MetaProperty> Properties { get; }

        /// <summary>
        /// Gets whether properties without persistence match are ignored.
        /// </summary>
        public bool IgnoreMissingProperties { get; }


        /// <summary>
        /// Gets the entity name.
        /// </summary>
        public string Name => EntityType.Name;

        /// <summary>
        /// Gets the back end name.
        /// </summary>
        public string BackendName => backendName ?? EntityType.Name;


        /// <summary>
        /// Gets a named entity property.
        /// </summary>
        /// <param name="name">The property name.</param>
        public MetaProperty GetProperty(string name)
        {
            // A null name throws from the dictionary instead of returning null.
            if (propertiesByName.Value.TryGetValue(name, out var prop))
                return prop;
            
            return null;
        }

        /// <summary>
        /// Gets a property by its backend name.
        /// </summary>
        /// <param name="name">The backend name.</param>
        public MetaProperty GetPropertyByBackendName(string name)
        {
            // Unknown backend names return null; EntityManager relies on this to handle ignored
            // columns.
            if (propertiesByBackendName.Value.TryGetValue(name, out var prop))
                return prop;
            
            return null;
        }

        /// <summary>
        /// Gets all properties with a backend representation.
        /// </summary>
        public IReadOnlyList<MetaProperty> GetPersistentProperties() => persistentProperties.Value;

        /// <summary>
        /// Gets all backend generated properties.
        /// </summary>
        public IReadOnlyList<MetaProperty> GetGeneratedProperties() => generatedProperties.Value;
    }
}
