/*
 * Defines an immutable record pairing an option code with its granted value, compared by value.
 */
namespace CoffreAdmin.Licensing;

public record OptionAccordee(string OptionCode, string Valeur);
