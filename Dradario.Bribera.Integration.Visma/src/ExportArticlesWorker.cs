/*
 * Holds an empty worker class with only a parameterless constructor.
 */
namespace Dradario.Bribera.Integration.Visma.Service
{
    public class ExportArticlesWorker
    {
        public ExportArticlesWorker()
        {
        }
    }
}
