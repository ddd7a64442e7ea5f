/*
 * Lists the alignments and line kinds used to describe printed lines.
 */
namespace Lanverex.Contracts;

public enum PrintAlign { Left, Center, Right }

public enum PrintLineKind { Text, Rule, Image }
