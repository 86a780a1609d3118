/*
 * Downloads a feature zip; returns success and gives the location through the out parameter.
 */
namespace LightWeightIntegration.Interfaces
{
    public interface ILwtDownloader
    {
        bool DownloadFeatureZip(out string downloadedContentLocation);
    }
}
