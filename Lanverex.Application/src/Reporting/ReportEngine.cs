namespace Lanverex.Application.Reporting;
