namespace Microsoft.CodeAnalysis
{
    /// This attribute, when applied to symbols, indicates that the symbol does not come from user code.
    internal sealed class EmbeddedAttribute : global::System.Attribute 
    {
      /// <summary>
      /// Marks compiler-embedded symbols as not coming from user code.
      /// </summary>
      public EmbeddedAttribute() { } 
    } 
}
