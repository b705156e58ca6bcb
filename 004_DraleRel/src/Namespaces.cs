// Namespaces that the files name in using lines only; they hold no types.
namespace DraleRel.DB.Model { }
namespace DraleRel.Network { }
namespace DraleRel.Util { }
namespace DraleRel.util { }
namespace DraleRel.Utils { }
namespace DraleRel.JavascriptBridge { }
namespace DraleRel.logs { }
namespace DraleRel.vigLogging { }
namespace DraleRel.api.events { }
namespace DraleRel.UI { }
namespace DraleRel.sdkEvent { }
namespace DraleRel.Work { }
namespace Org.Json { }
namespace DraleRelProxy { }
