/*
 * Three kinds of hint: informational, success and error.
 */
namespace Kiln.App;

internal enum HintKind { Info, Success, Error }
