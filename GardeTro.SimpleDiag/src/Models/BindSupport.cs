/*
 * Declares four named values; Unknown comes first, so it is zero and is the default for any unset
 * field.
 */
namespace GardeTro.SimpleDiag.Models;

public enum BindSupport
{
    Unknown,
    MspBindOnly,
    NotSupported,
    NotApplicable
}
