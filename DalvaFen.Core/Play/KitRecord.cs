/*
 * Immutable records describe a kit and its files, each with a SHA-256 hash, size and UTC write
 * time.
 */
using System;
using System.Collections.Generic;

namespace DalvaFen.Core.Play;

internal sealed record KitRecordFile(
    string Path,
    string Sha256,
    long Size,
    DateTime LastWriteUtc);

internal sealed record KitRecord(
    int Schema,
    string KitId,
    IReadOnlyList<KitRecordFile> Files);
