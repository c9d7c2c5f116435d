/*
 * Gathers entity configuration and turns it into a Model. ConfigureEntity keeps one
 * MetaEntityBuilder per type, AddEntityManagerFor registers custom managers, and Build wraps the
 * resulting managers in a Model. Custom managers are yielded first, then one EntityManager<T> per
 * builder, created by reflection from the built metadata.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

namespace Gluon.Model
{
	public class ModelBuilder : IModelBuilder
	{
		readonly Dictionary<Type, IMetaEntityBuilder> builders = new Dictionary<Type, IMetaEntityBuilder>();
		readonly Dictionary<Type, IEntityManager> managers = new Dictionary<Type, IEntityManager>();

		public void ConfigureEntity<T>(Action<MetaEntityBuilder<T>> configureAction = null)
			where T : class, new()
		{
			ConfigureEntity<T>(dontAddProperties: false, configureAction: configureAction);
		}

		/// <summary>
		/// A second call for the same type reuses the existing builder and applies the new action
		/// to it, so settings accumulate and dontAddProperties takes effect only on the first call.
		/// </summary>
		public void ConfigureEntity<T>(bool dontAddProperties, Action<MetaEntityBuilder<T>> configureAction)
			where T : class, new()
		{
			var type = typeof(T);
			var typeInfo = type.GetTypeInfo();

			if (typeInfo.IsInterface || typeInfo.IsAbstract || !typeInfo.IsClass)
				throw new ArgumentException(string.Format("type argument should be a concrete class", type.Name));

			if (managers.ContainsKey(type))
				throw new InvalidOperationException($"entity of type {type.Name} already configured using non-default manager {managers[type]}");

			MetaEntityBuilder<T> builder;

			if (builders.TryGetValue(type, out IMetaEntityBuilder x)) builder = (MetaEntityBuilder<T>)x;
			else builders[type] = builder = new MetaEntityBuilder<T>(dontAddProperties);

			configureAction?.Invoke(builder);
		}

		/// <summary>
		/// Dictionary.Add throws ArgumentException if a manager for the same entity type was
		/// already added.
		/// </summary>
		public void AddEntityManagerFor<TEntity>(IEntityManager<TEntity> manager)
			where TEntity : new()
		{
			if (manager == null) throw new ArgumentNullException(nameof(manager));

			managers.Add(typeof(TEntity), manager);
		}

		public IEnumerable<IEntityManager> GetEntityManagers(ModelBuildOptions options)
		{
			foreach (var kv in managers) yield return kv.Value;

			foreach (var kv in builders)
			{
				var mtype = typeof(EntityManager<>).MakeGenericType(kv.Key);
				var builtmeta = kv.Value.Build(options);

				yield return (IEntityManager)Activator.CreateInstance(mtype, builtmeta);
			}
		}

		public IModel Build(ModelBuildOptions options) => new Model(GetEntityManagers(options));
	}
}
