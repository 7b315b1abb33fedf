/*
 * Settings enums; ZdrojSeznamu picks the source for NacistSeznamAsync, and its default is Zadny.
 */
namespace EetCertifikat.Core.Nastaveni;

public enum TypHodnoty { Text, CeleCislo, AnoNe, Vycet, Certifikat, Tajemstvi }

public enum ZdrojSeznamu { Zadny, TrasyPenez, Receptury, SkupinyZakazniku, CiselneRady }

public enum StranaOdesilani { Nenastaveno, Sdruzena, Puvodni }
