namespace Client.Main.Core.Utilities;

/// <summary>A step of a mix recipe's success-rate formula; Number carries its value.</summary>
public enum MixRateOp
{
    Number,
    Add,
    Subtract,
    Multiply,
    Divide,
    OpenParen,
    CloseParen,
}
