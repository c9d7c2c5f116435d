using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Gluon.Model
{
    /// <summary>
    /// Fluent API support for <see cref="MetaEntityBuilder{T}"/> and <see cref="MetaPropertyBuilder"/>.
    /// </summary>
    public static class BuilderExtensions
    {
        /// <summary>
        /// Configures all properties of a given builder using the configure function.
        /// </summary>
        /// <typeparam name="T">The entity type.</typeparam>
        /// <param name="builder">The builder that the configuration should apply to.</param>
        /// <param name="configureAction">
        /// A function that configures individual <see cref="MetaPropertyBuilder"/>s.
        /// It will be applied to all properties that goes through the <c>predicate</c> function.
        /// </param>
        /// <param name="predicate">
        /// A function for filtering <see cref="PropertyInfo"/>s for valid entity properties.
        /// <c>null</c> will use the default function <see cref="MetaSupport.IsValidProperty(PropertyInfo)"/>.
        /// </param>
        public static MetaEntityBuilder<T> ConfigureProperties<T>(this MetaEntityBuilder<T> builder, Action<MetaPropertyBuilder> configureAction, 
            Func<PropertyInfo, bool> predicate = null)
        {
            if (builder == null)
                throw new ArgumentNullException(nameof(builder));
            
            if (configureAction == null)
                throw new ArgumentNullException(nameof(configureAction));

            // By default this uses the same property filter the entity builder uses when it adds
            // properties automatically.
            predicate = predicate ?? ((p) => MetaSupport.IsValidProperty(p));

            // Property() only accepts properties declared directly on EntityType; an inherited
            // property that passes the predicate throws ArgumentException.
            foreach (var p in builder.EntityType.GetRuntimeProperties().Where(predicate))
            {
                // This reuses an existing builder for the property or adds a new one, so ignored
                // or not-yet-added properties can still be configured here.
                var pb = builder.Property(p);

                configureAction(pb);
            }

            return builder;
        }


        /// <summary>
        /// Configures a specific property of a given builder with given configure function.
        /// </summary>
        /// <typeparam name="T">The entity type.</typeparam>
        /// <typeparam name="TProperty">The property type.</typeparam>
        /// <param name="builder">The builder that the configuration should apply to.</param>
        /// <param name="propertyExpression">An expression denoting the property of the entity type that should be configured.</param>
        /// <param name="configureAction">
        /// A function that configures the <see cref="MetaPropertyBuilder"/> for the property expression.
        /// </param>
        public static MetaEntityBuilder<T> ConfigureProperty<T, TProperty>(this MetaEntityBuilder<T> builder,
            Expression<Func<T, TProperty>> propertyExpression, Action<MetaPropertyBuilder> configureAction)
        {
            if (builder == null)
                throw new ArgumentNullException(nameof(builder));

            if (propertyExpression == null)
                throw new ArgumentNullException(nameof(propertyExpression));

            if (configureAction == null)
                throw new ArgumentNullException(nameof(configureAction));


            var pb = builder.Property(propertyExpression);

            configureAction(pb);

            return builder;
        }


        /// <summary>
        /// Configures an entity using dataannotations.
        /// </summary>
        /// <typeparam name="T">The entity type.</typeparam>
        /// <param name="builder">The builder that the configuration should apply to.</param>
        public static MetaEntityBuilder<T> UseDataAnnotations<T>(this MetaEntityBuilder<T> builder)
        {
            if (builder == null)
                throw new ArgumentNullException(nameof(builder));

            // Attributes are read including inherited ones; only TableAttribute has an effect
            // here.
            foreach (var attr in builder.EntityType.GetCustomAttributes(true))
            {
                if (attr is System.ComponentModel.DataAnnotations.Schema.TableAttribute ta)
                {
                    // A TableAttribute with only a schema is ignored; schema "dbo" with name
                    // "Users" gives "dbo.Users".
                    if (ta.Name != null)
                        builder.BackendName(ta.Schema != null ? ta.Schema + "." + ta.Name : ta.Name);
                }
            }

            return builder;
        }


        /// <summary>
        /// Configures a property using dataannotations.
        /// </summary>
        /// <param name="builder">The builder that the configuration should apply to.</param>
        public static MetaPropertyBuilder UseDataAnnotations(this MetaPropertyBuilder builder)
        {

            if (builder == null)
                throw new ArgumentNullException(nameof(builder));

            // Attributes apply in the order reflection returns them; each one only switches
            // settings on, so the order does not matter.
            foreach (var attr in builder.Property.GetCustomAttributes(true))
            {
                if (attr is System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute)
                {
                    builder.Ignore(true);
                }
                else if (attr is System.ComponentModel.DataAnnotations.Schema.ColumnAttribute ca)
                {
                    if (ca.Name != null)
                        builder.BackendName(ca.Name);
                }
                else if (attr is System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedAttribute dga)
                {
                    // Identity and Computed both mark the value as backend generated; None leaves
                    // the setting unchanged.
                    if (dga.DatabaseGeneratedOption == System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Identity)
                        builder.BackendGenerated(true);
                    
                    if (dga.DatabaseGeneratedOption == System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Computed)
                        builder.BackendGenerated(true);
                }
                else if (attr is System.ComponentModel.DataAnnotations.KeyAttribute)
                {
                    // KeyAttribute adds the property to the primary key, so several keyed
                    // properties form a composite key.
                    builder.IsPrimaryKey(true);
                }
            }

            return builder;
        }
    }
}
