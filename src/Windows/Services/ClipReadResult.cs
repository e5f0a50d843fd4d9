/*
 * Pairs a read status with the text returned, which may be null.
 */
namespace LorbeLia.Windows.Services;

internal readonly record struct ClipReadResult(ClipReadStatus Status, string? Text);
