/*
 * Two enums whose default value is their first member, Testovaci and Neznamy.
 */
namespace EetCertifikat.Core.Obnova;

public enum ProstrediCaEet { Testovaci, Zkusebni, Produkcni }

public enum StavZadosti { Neznamy, Probiha, Vydan, Predavan, Dokoncen, Zamitnut }
