using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixtavex.Core;

// A script's value, returned together with what it printed and any compiler warnings.
public sealed class ScriptResult : Dictionary<string, object?>;
