// ProcessingOptions.cs imports this namespace; it holds no types of its own yet.
namespace ObnoRa.Core.Contracts;
