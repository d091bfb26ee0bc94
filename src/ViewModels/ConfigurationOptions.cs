/*
 * Immutable records that pair option values with display labels; the two ASTM records return Label
 * from ToString, so text rendering shows the label.
 */
using JalriRel.Models;

namespace JalriRel.ViewModels;

public sealed record RcpPriorityOption(string Code, string Label, string Description);

public sealed record RcpModalityOption(string Value, string Code, string Label, string Description);

public sealed record AstmProfileOption(AstmVendorProfile Profile, string Label)
{
    public override string ToString() => Label;
}

public sealed record AstmTestIdFormatOption(AstmTestIdFormat Format, string Label)
{
    public override string ToString() => Label;
}
