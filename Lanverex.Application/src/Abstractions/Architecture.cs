namespace Lanverex.Application.Abstractions;
