namespace EetCertifikat.Core.Prostredi;

/// <summary>
/// Důvod, proč nepřipojitelný profil ve výčtu chybí.
/// </summary>
public enum DuvodNenalezeni { NenalezenBpl, ChybiIni, IniBezProvozu, StaraVerze }

/// <summary>
/// Progress state of one Provoz during a run.
/// </summary>
public enum StavProvozu { Ceka, Probiha, Hotovo, Neuplny, Varovani, Chyba }
