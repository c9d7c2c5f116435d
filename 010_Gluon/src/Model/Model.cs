/*
 * Serves entity managers and their metadata by entity type from a dictionary built once from the
 * given managers; an unknown type gives null.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Gluon.Model
{
	public class Model : IModel
	{
		readonly Dictionary<Type, IEntityManager> managers;

		public Model(IEnumerable<IEntityManager> entityManagers)
		{
			if (entityManagers == null) throw new ArgumentNullException(nameof(entityManagers));

			// GetMeta is called on every manager here, and ToDictionary throws ArgumentException
			// if two managers report the same entity type.
			this.managers = entityManagers.ToDictionary(x => x.GetMeta().EntityType);
		}

		public MetaEntity GetMetaEntity(Type entityType) => GetEntityManager(entityType)?.GetMeta();

		public IEntityManager GetEntityManager(Type entityType)
		{
			return managers.TryGetValue(entityType, out IEntityManager manager) ? manager : null;
		}

		public IEntityManager<TEntity> GetEntityManager<TEntity>()
		{
			return (IEntityManager<TEntity>)GetEntityManager(typeof(TEntity));
		}
	}
}
