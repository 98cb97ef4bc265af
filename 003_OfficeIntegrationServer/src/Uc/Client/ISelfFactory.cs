/*
 * Contract creating an OfficeSelf instance.
 */
namespace OfficeIntegrationServer.Uc.Client
{
    public interface ISelfFactory
    {
        OfficeSelf Create();
    }
}
