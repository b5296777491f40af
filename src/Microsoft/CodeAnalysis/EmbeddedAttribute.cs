/*
 * Declares an empty, sealed, internal attribute type.
 */
namespace Microsoft.CodeAnalysis {
  internal sealed class EmbeddedAttribute : System.Attribute {
  }
}
