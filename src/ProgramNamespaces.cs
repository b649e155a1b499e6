// Namespaces of the larger program that DealerInvoiceWarningException.cs imports; nothing here uses them.
namespace Application { }
namespace Contracts.DTOs { }
namespace Contracts.Helpers { }
namespace Contracts.Interfaces { }
namespace Contracts.Models { }
namespace Contracts.Queries { }
namespace Contracts.Statements { }
namespace Contracts.Validator { }
