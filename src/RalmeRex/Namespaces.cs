// Namespaces that files import and that hold nothing yet.
namespace RalmeRex.Entity { }
namespace RalmeRex.OLMProj { }
namespace RalmeRex.ViewModels.Items { }
namespace RalmeRex.Extensions { }
