/*
 * Delegate type for an asynchronous, cancellable factory that opens an IProvozSpojeni for a
 * Provoz.
 */
using EetCertifikat.Core.Databaze;
using EetCertifikat.Core.Prostredi;

namespace EetCertifikat.Core.Databaze;

public delegate Task<IProvozSpojeni> OtevritSpojeni(Provoz provoz, CancellationToken ct);
