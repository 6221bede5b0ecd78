/*
 * Lists the kinds of text span: plain, bold, code or link.
 */
namespace BelraRex.Core.App;

public enum SpanKind { Plain, Bold, Code, Link }
