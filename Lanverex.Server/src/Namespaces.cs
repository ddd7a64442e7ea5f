// Namespaces that endpoint files import but that hold no type of their own: declared here so
// those imports resolve.
namespace Lanverex.Domain.Enums { }
namespace Lanverex.Domain.Retail { }
namespace Lanverex.Application.Platform { }
