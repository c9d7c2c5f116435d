/*
 * Wraps IModel lookups so that a missing meta entity or entity manager throws ModelException
 * instead of returning null.
 */
using System;

namespace Gluon.Model
{
	public static class ModelExtensions
	{
		public static MetaEntity GetRequiredMetaEntity<T>(this IModel model, Type entityType)
		{
			var meta = model.GetMetaEntity(entityType);
			if (meta == null) throw new ModelException($"Cannot find meta entity information for type {typeof(T)}");
			return meta;
		}

		public static IEntityManager<T> GetRequiredEntityManager<T>(this IModel model)
			where T : new()
		{
			var mgr = model.GetEntityManager<T>();
			if (mgr == null) throw new ModelException($"Cannot find an entity manager for type {typeof(T)}");
			return mgr;
		}
	}
}
