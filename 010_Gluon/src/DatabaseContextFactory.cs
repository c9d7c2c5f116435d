using Gluon.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace Gluon
{
    /// <summary>
    /// A factory class for <see cref="DatabaseContext"/> instances.
    /// </summary>
    public class DatabaseContextFactory : DatabaseContextFactory<DatabaseContext>
    {
        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        public DatabaseContextFactory()
        {
        }
    }

    /// <summary>
    /// Provides a factory class for instances of the specified <typeparamref name="TContext"/> type.
    /// </summary>
    /// <typeparam name="TContext">Specifies the type of the context.</typeparam>
    public class DatabaseContextFactory<TContext> where TContext : DatabaseContext
    {
        /// <summary>
        /// Either this or connectionManager must be set before Validate; it is used only when no
        /// connection manager was given.
        /// </summary>
        string connectionString;
        IConnectionManager connectionManager;
        DatabaseBackend backend;
        List<IModel> models;
        List<IModelBuilder> modelBuilders;
        ILoggerFactory loggerFactory;
        ILogger logger;
        /// <summary>
        /// Cached combined model built by Validate; reset to null whenever a model or builder is
        /// added so the next CreateDatabaseContext rebuilds it.
        /// </summary>
        IModel model;

        /// <summary>
        /// Sets the connection string.
        /// </summary>
        /// <param name="connectionString">The database connection string.</param>
        /// <exception cref="ArgumentNullException"><paramref name="connectionString"/> is <see langword="null"/>.</exception>
        public DatabaseContextFactory<TContext> SetConnectionString(string connectionString)
        {
            this.connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            return this;
        }

        /// <summary>
        /// Sets the connection manager.
        /// </summary>
        /// <param name="connectionManager">An instance of <see cref="IConnectionManager"/> to use.</param>
        /// <exception cref="ArgumentNullException"><paramref name="connectionManager"/> is <see langword="null"/>.</exception>
        public DatabaseContextFactory<TContext> SetConnectionManager(IConnectionManager connectionManager)
        {
            this.connectionManager = connectionManager ?? throw new ArgumentNullException(nameof(connectionManager));
            return this;
        }

        /// <summary>
        /// Sets the database backend.
        /// </summary>
        /// <param name="backend">The database backend instance to use.</param>
        /// <exception cref="ArgumentNullException"><paramref name="backend"/> is <see langword="null"/>.</exception>
        public DatabaseContextFactory<TContext> SetDatabaseBackend(DatabaseBackend backend)
        {
            this.backend = backend ?? throw new ArgumentNullException(nameof(backend));
            return this;
        }

        /// <summary>
        /// Uses the specified model instance.
        /// </summary>
        /// <param name="modelInstance">The model instance to use.</param>
        /// <exception cref="ArgumentNullException"><paramref name="modelInstance"/> is <see langword="null"/>.</exception>
        public DatabaseContextFactory<TContext> AddModel<TModel>(TModel modelInstance) where TModel : IModel
        {
            if (modelInstance == null)
                throw new ArgumentNullException(nameof(modelInstance));
            
            if (models == null)
                models = new List<IModel>();
            models.Add(modelInstance);

            // Clearing the cached model forces CreateDatabaseContext to run Validate again and
            // pick up the new model.
            model = null;
            return this;
        }

        /// <summary>
        /// Uses the specified model builder.
        /// </summary>
        /// <typeparam name="TModelBuilder">Specifies the type of the model builder.</typeparam>
        public DatabaseContextFactory<TContext> AddModel<TModelBuilder>(Action<TModelBuilder> configureAction = null)
            where TModelBuilder : IModelBuilder, new()
        {
            // Builders are created and configured now, but their entity managers are only
            // requested in Validate, with the BuildOptions current at that time.
            var builder = new TModelBuilder();
            configureAction?.Invoke(builder);

            if (modelBuilders == null)
                modelBuilders = new List<IModelBuilder>();
            modelBuilders.Add(builder);

            // Clearing the cached model forces the next CreateDatabaseContext to rebuild it
            // including this builder.
            model = null;
            return this;
        }

        /// <summary>
        /// Invokes given configure action with current build options.
        /// </summary>
        /// <param name="configureAction">An action which receives <see cref="BuildOptions"/> paramater.</param>
        /// <exception cref="ArgumentNullException"><paramref name="configureAction"/> is <see langword="null"/>.</exception>
        public DatabaseContextFactory<TContext> Configure(Action<ModelBuildOptions> configureAction)
        {
            if (configureAction == null)
                throw new ArgumentNullException(nameof(configureAction));

            // Options changed here after a context was created are not seen by the cached model
            // until a model or builder is added again.
            configureAction(BuildOptions);
            return this;
        }

        /// <summary>
        /// Specifies the logger factory instance.
        /// </summary>
        /// <param name="loggerFactory">A logger factory instance.</param>
        /// <exception cref="ArgumentNullException"><paramref name="loggerFactory"/> is <see langword="null"/>.</exception>
        public DatabaseContextFactory<TContext> UseLoggerFactory(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            return this;
        }

        /// <summary>
        /// Specifies the logger instance.
        /// </summary>
        /// <param name="logger">A logger instance.</param>
        /// <exception cref="ArgumentNullException"><paramref name="logger"/> is <see langword="null"/>.</exception>
        public DatabaseContextFactory<TContext> UseLogger(ILogger logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            return this;
        }

        /// <summary>
        /// Validates current configuration.
        /// </summary>
        /// <exception cref="InvalidOperationException">Validation failure.</exception>
        public void Validate()
        {
            // Validate also builds and caches the model, so calling it is what makes later
            // CreateDatabaseContext calls reuse the same model instance.
            if (connectionString == null && connectionManager == null)
                throw new InvalidOperationException("Missing configuration argument: connection string or provider");

            if (backend == null)
                throw new InvalidOperationException("Missing configuration argument: database backend");

            if (models == null && modelBuilders == null)
                throw new InvalidOperationException("Missing configuration argument: model");

            if (modelBuilders != null)
            {
                // SelectMany is lazy; builders are asked for entity managers when Model enumerates
                // this sequence, not here.
                var entityManagers = modelBuilders.SelectMany(x => x.GetEntityManagers(BuildOptions));
                if (models == null)
                {
                    // simple case
                    model = new Model.Model(entityManagers);
                }
                else
                {
                    // combine existing models with built model
                    var combined = new IModel[models.Count + 1];
                    // The built model goes last, so explicitly added models win in ModelSet
                    // lookups, which return the first match.
                    models.CopyTo(combined);
                    combined[models.Count] = new Model.Model(entityManagers);
                    model = new ModelSet(combined);
                }
            }
            else if (models.Count == 1)
            {
                // simple case
                model = models[0];
            }
            else
            {
                // With several models and no builders, lookups go through them in the order they
                // were added.
                model = new ModelSet(models);
            }
        }

        /// <summary>
        /// Gets an instance of build options instance used for this factory.
        /// </summary>
        /// <value>
        /// An instance of <see cref="ModelBuildOptions"/> used for builders.
        /// </value>
        public ModelBuildOptions BuildOptions { get; } = new ModelBuildOptions();

        /// <summary>
        /// Creates the database context.
        /// </summary>
        public TContext CreateDatabaseContext()
        {
            // Validate runs only once until the model is reset, so later changes to the connection
            // string or backend are not rechecked here.
            if (model == null)
                Validate();

            // An explicit logger takes precedence over the factory; with neither, the context
            // receives a null logger.
            var logger = this.logger ?? loggerFactory?.CreateLogger<DatabaseContext>();

            // A new TransientConnectionManager is made per created context when no manager was
            // set.
            var connectionManager = this.connectionManager ?? new TransientConnectionManager(backend, connectionString);

            // TContext must have a public constructor taking exactly these five arguments in this
            // order, or Activator throws at runtime.
            return (TContext)Activator.CreateInstance(typeof(TContext), backend, connectionManager, model, BuildOptions.PropertyAdapterRepository, logger);
        }
    }
}
