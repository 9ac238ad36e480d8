using Avalonia.Controls;

namespace Quaviren.Supervisor.Licensing;

public partial class LicensingWindow;
