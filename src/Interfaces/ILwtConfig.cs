/*
 * Settings for one downloadable package: TriState flags, file identity and platform, size, two
 * checksums, a download location and a discovery data hash, with Save to persist them.
 */
using System;
using dradaria.agent.framework;

namespace LightWeightIntegration.Interfaces
{
    public interface ILwtConfig
    {
        
        TriState Enabled { get; set; }

        TriState CheckStatus { get; set; }

        String FileName { get; set; }

        String Architecture { get; set; }

        String Version { get; set; }

        String OS { get; set; }

        String Sha256checksum { get; set; }

        String Sha1checksum { get; set; }

        Int64 SizeInBytes { get; set; }

        String DownloadUrl { get; set; }

        String DiscoveryDataHash { get; set; }

        void Save();
    }
}
