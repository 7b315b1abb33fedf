/*
 * Two four-level enums; in both, Chyba is the last member and has the highest value.
 */
namespace EetCertifikat.Core.Zpravy;

public enum UrovenZpravy { Krok, Uspech, Varovani, Chyba }

public enum UrovenZapisu { Ladeni, Info, Varovani, Chyba }
