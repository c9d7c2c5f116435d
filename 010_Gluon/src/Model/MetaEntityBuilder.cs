using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Gluon.Model
{
    /// <summary>
    /// A fluent API builder for <see cref="MetaEntity"/> and its properties.
    /// </summary>
    /// <typeparam name="TEntity">The entity type.</typeparam>
    public class MetaEntityBuilder<TEntity> : IMetaEntityBuilder
    {
        private readonly List<MetaPropertyBuilder> propertyBuilders;
        private string backendName;
        private bool ignoreMissingProperties;

        /// <summary>
        /// Instantiates a new <see cref="MetaEntityBuilder{TEntity}"/> for entities of type <typeparamref name="TEntity"/>.
        /// </summary>
        /// <param name="dontAddProperties">Whether the builder should refuse any properties from being automatically added.</param>
        public MetaEntityBuilder(bool dontAddProperties = false)
        {
            EntityType = typeof(TEntity);
            
            // The entity attributes are applied first, so BackendName calls made later override
            // the TableAttribute name.
            this.UseDataAnnotations();
            
            // With dontAddProperties set, property attributes are not read either; only properties
            // configured later are included.
            if (dontAddProperties)
            {
                propertyBuilders = new List<MetaPropertyBuilder>();
                return;
            }

            // Properties added automatically have their data annotations applied here; ones added
            // later through Property() do not.
            propertyBuilders = EntityType
                .GetRuntimeProperties()
                .Where(x => MetaSupport.IsValidProperty(x))
                .Select(x => new MetaPropertyBuilder(x).UseDataAnnotations())
                .ToList();
        }


        /// <summary>
        /// Gets the entity type.
        /// </summary>
        public Type EntityType { get; }
        

        /// <summary>
        /// Configures the back end name of the entity.
        /// </summary>
        /// <param name="backendName">The back end name.</param>
        public MetaEntityBuilder<TEntity> BackendName(string backendName)
        {
            if (backendName == null)
                throw new ArgumentNullException(nameof(backendName));

            this.backendName = backendName;

            return this;
        }


        /// <summary>
        /// Remove the primary key.
        /// </summary>
        public MetaEntityBuilder<TEntity> NoPrimaryKey()
        {
            // This only clears builders that already exist; properties added later can still be
            // marked as keys.
            foreach (var b in propertyBuilders)
                b.IsPrimaryKey(false);

            return this;
        }


        /// <summary>
        /// Should match failure for back end columns to entity properties throw exceptions.
        /// </summary>
        /// <param name="ignoreMissingProperties"><c>true</c> if missing properties should be ignored.</param>
        public MetaEntityBuilder<TEntity> IgnoreMissingProperties(bool ignoreMissingProperties = true)
        {
            this.ignoreMissingProperties = ignoreMissingProperties;
            return this;
        }


        /// <summary>
        /// Configures a property as the primary key.
        /// </summary>
        /// <param name="primaryKeyExpression">The property to configure as primary key.</param>
        public MetaEntityBuilder<TEntity> PrimaryKey<TPrimaryKey>(Expression<Func<TEntity, TPrimaryKey>> primaryKeyExpression)
        {
            // The existing key is cleared first, so this call replaces it; a null expression
            // leaves the entity with no key.
            NoPrimaryKey();

            if (primaryKeyExpression != null)
            {
                if (primaryKeyExpression.Body is MemberExpression me)
                {
                    if (me.Member is PropertyInfo pi)
                    {
                        Property(pi).IsPrimaryKey(true);
                        return this;
                    }
                }

                // Covers x => new T { Id = x.Id, ... }; each assigned member must have the same
                // name as the source property, or the whole key is rejected.
                if (primaryKeyExpression.Body is MemberInitExpression mi)
                {
                    foreach (var binding in mi.Bindings)
                    {
                        // A key builder that throws partway leaves the earlier keys set, because
                        // the previous key was already cleared.
                        if (binding is MemberAssignment ma && ma.Expression is MemberExpression mae && mae.Member is PropertyInfo mi2 && mi2.Name == ma.Member.Name)
                        {
                            Property(mi2).IsPrimaryKey(true);
                        }
                        else
                        {
                            throw InvalidPrimaryKeyException();
                        }
                    }
                    
                    return this;
                }

                // Covers anonymous types like x => new { x.A, x.B }, where Members holds the
                // generated member names in argument order.
                if (primaryKeyExpression.Body is NewExpression mn)
                {
                    // Members is null for a constructor call with no members, such as new
                    // object(), so that case throws NullReferenceException instead of a
                    // ModelException.
                    for (int i = 0; i < mn.Members.Count; i++)
                    {
                        if (mn.Arguments[i] is MemberExpression me2 && me2.Member is PropertyInfo mi2 && mi2.Name == mn.Members[i].Name)
                        {
                            Property(mi2).IsPrimaryKey(true);
                        }
                        else
                        {
                            throw InvalidPrimaryKeyException();
                        }
                    }

                    return this;
                }

                throw InvalidPrimaryKeyException();
            }

            return this;
        }

        private ModelException InvalidPrimaryKeyException()
        {
            return new ModelException($"invalid primary key expression for type {EntityType}");
        }


        /// <summary>
        /// Ignores a property.
        /// </summary>
        /// <param name="propertyExpression">The property to ignore.</param>
        public MetaPropertyBuilder Ignore<TProperty>(Expression<Func<TEntity, TProperty>> propertyExpression)
        {
            if (propertyExpression == null)
                throw new ArgumentNullException(nameof(propertyExpression));

            return Property(propertyExpression).Ignore(true);
        }


        /// <summary>
        /// Gets the <see cref="MetaPropertyBuilder"/> for a <typeparamref name="TEntity"/> property.
        /// </summary>
        /// <typeparam name="TProperty">The type of the property.</typeparam>
        /// <param name="propertyExpression">Expression grabbing the specific entity property.</param>
        /// <exception cref="ModelException">Thrown when the expression is not valid.</exception>
        public MetaPropertyBuilder Property<TProperty>(Expression<Func<TEntity, TProperty>> propertyExpression)
        {
            if (propertyExpression == null)
                throw new ArgumentNullException(nameof(propertyExpression));


            // Only a direct member access works; a conversion to object (boxing) wraps the member
            // and is rejected.
            if (propertyExpression.Body is MemberExpression me)
            {
                if (me.Member is PropertyInfo pi)
                {
                    return Property(pi);
                }
            }

            throw new ModelException($"invalid property expression for type {EntityType}");
        }


        internal MetaPropertyBuilder Property(PropertyInfo property)
        {
            if (property == null)
                throw new ArgumentNullException(nameof(property));

            // Properties declared on EntityType or inherited from one of its base types are accepted.
            if (!property.DeclaringType.GetTypeInfo().IsAssignableFrom(EntityType.GetTypeInfo()))
                throw new ArgumentException($"property '{property.Name}' doesn't belong to type {EntityType}");

            // SingleOrDefault throws if one property has two builders; this method keeps it to one
            // builder per property.
            var builder = propertyBuilders.SingleOrDefault(x => x.Property.Name == property.Name && property.DeclaringType.GetTypeInfo().IsAssignableFrom(x.Property.DeclaringType.GetTypeInfo()));

            if (builder == null)
            {
                builder = new MetaPropertyBuilder(property);
                propertyBuilders.Add(builder);
            }

            return builder;
        }


        /// <summary>
        /// Builds the <see cref="MetaEntity"/> with the configured builders.
        /// </summary>
        /// <param name="options">Additional build options.</param>
        public MetaEntity Build(ModelBuildOptions options = null)
        {
            // A builder may return null from Build (for example an ignored property), and those
            // properties are left out of the entity.
            var properties = propertyBuilders.Select(x => x.Build(options)).Where(x => x != null).ToArray();
            // Key order follows builder order, not the order in the key expression.
            var pk = properties.Where(x => x.IsPrimaryKey).ToArray();

            var mbi = new MetaEntityBuildInfo()
            {
                BackendName = backendName,
                PrimaryKey = pk.Length > 0 ? new MetaPrimaryKey(pk) : null,
                Properties = properties,
                IgnoreMissingProperties = ignoreMissingProperties
            };

            return new MetaEntity(EntityType, mbi);
        }
    }

    /// <summary>
    /// Contains data used when constructing a <see cref="MetaEntity"/> instance.
    /// </summary>
    public class MetaEntityBuildInfo
    {
        /// <summary>
        /// Gets or sets the back end name of the entity.
        /// </summary>
        public string BackendName { get; set; }

        /// <summary>
        /// Gets or sets the primary key.
        /// </summary>
        public MetaPrimaryKey PrimaryKey { get; set; }

        /// <summary>
        /// Gets or sets the properties.
        /// </summary>
        public IReadOnlyList<MetaProperty> Properties { get; set; }

        /// <summary>
        /// Gets or sets whether properties without persistence match are ignored.
        /// </summary>
        public bool IgnoreMissingProperties { get; set; }
    }
}
