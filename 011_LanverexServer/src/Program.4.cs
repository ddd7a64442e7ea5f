using System.ComponentModel;

namespace Lanverex.Server;

/// <summary>
/// Entry point that lives in <c>Program.cs</c>. Declaring it here makes the class
/// addressable from integration tests, which replace the host with <c>WebApplicationFactory</c>.
/// </summary>
#pragma warning disable CS1591
[EditorBrowsable(EditorBrowsableState.Never)]
public partial class Program;
#pragma warning restore CS1591
