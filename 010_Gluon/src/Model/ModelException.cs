/*
 * Exception the model layer throws when an adapter, a related property, entity metadata or an
 * entity manager cannot be found.
 */
using System;

namespace Gluon.Model
{
	public class ModelException : Exception
	{
		public ModelException()
		{
		}

		public ModelException(string message)
			: base(message)
		{
		}

		public ModelException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
