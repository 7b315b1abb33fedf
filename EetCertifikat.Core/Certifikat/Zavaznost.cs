namespace EetCertifikat.Core.Certifikat;

/// <summary>Závažnost nálezu u ověřeného certifikátu.</summary>
public enum Zavaznost { Ok, Varovani, Chyba }
