using System;

namespace Gluon.Model
{
    /// <summary>
    /// An entity's MetaProperty describes the mapping of a property
    /// </summary>
    [Flags]
    public enum MetaPropertyFlags
    {
        None = 0,

        /// <summary>
        /// This property is a primary key.
        /// </summary>
        /// <remarks>
        /// A primary key is required on every entity; if none has been defined
        /// an implicit PK will be created named — surprise — "ID"
        /// </remarks>
        IsPrimaryKey = 1,

        /// <summary>
        /// This property is required: lack of property value will fail registration.
        /// </summary>
        /// <remarks>
        /// when using this property remember that .Net defaults are
        /// 
        /// reference types and <see cref="Nullable{T}" />: <c>null</c></br>
        /// numeric: <c>0 (zero)</c>
        /// 
        /// Use this at discretion but i would recommend to just achieve optimization outside the
        /// execution path (with additional business logic).
        /// The same goes with validation — for the sake of performance this framework
        /// does not perform any kind of validation ever.
        /// </remarks>
        IsRequired = 2,
        /// <summary>
        /// This property value is to be fetched back from backend after an INSERT.
        /// </summary>
        /// <remarks>
        /// Many DBMSes allow defaults clauses (which are a good option albeit limited in scope), but we
        /// have a more structured approach in mind when this is not enough
        /// 
        /// We just have the power of code!!!
        /// 
        /// Now for the serious part, as <see cref="IsRequired">stated just before</see> .Net defaults are
        /// <c>null</c> (for reference types and Nullable&lt;T&gt; types) and <c>0</c> (for numeric types)
        /// </remarks>
        IsBackendGeneratedOnInsert = 4,

        /// <summary>
        /// This property value is to be fetched back from backend after an UPDATE.
        /// </summary>
        /// <remarks>
        /// Same as <see cref="IsBackendGeneratedOnInsert">the INSERT fetch-back flag</see>.
        /// 
        /// Now: <a href="https://en.wikipedia.org/wiki/ON_UPDATE_CURRENT_TIMESTAMP">good luck with your backend</a>.
        /// 
        /// Conversely, we use our awesome coding power!!!
        /// </remarks>
        IsBackendGeneratedOnUpdate = 8,
        /// <summary>
        /// This property value is to be fetched back from backend both after INSERT and UPDATE.
        /// </summary>
        IsBackendGeneratedOnly = 16,
        /// <summary>
        /// Generates logic to obtain the value but no logic to set it.
        /// </summary>
        /// <remarks>
        /// This is the default on the insert statement set. This should not be used for
        /// properties also setting <see cref="IsBackendGeneratedOnInsert"/>.
        /// </remarks>
        GenerateGetterOnly = 128
    }
}
