// Namespaces that pages import (and _Imports.razor for every page) but that hold no type of their
// own: declared here so those imports resolve.
namespace Lanverex.UI.Services { }
namespace Lanverex.UI.Theme { }
namespace Lanverex.UI.Sales { }
namespace Lanverex.UI.Pages.Invoicing { }
// SystemPage imports this Domain namespace, which holds no type either.
namespace Lanverex.Domain.Enums { }
