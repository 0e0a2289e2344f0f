/*
 * Selects whether a stack is split by percentage or by fixed amount.
 */
namespace MelveLin;

internal enum StackSplitMode { Percentage, FixedAmount }
