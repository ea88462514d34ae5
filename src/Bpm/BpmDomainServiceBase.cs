using Abp.Domain.Services;

namespace Bpm
{
    /// <summary>
    /// Base of the domain services; localizes through the "Bpm" source.
    /// </summary>
    public abstract class BpmDomainServiceBase : DomainService
    {
        protected BpmDomainServiceBase()
        {
            LocalizationSourceName = BpmCoreModule.LocalizationSourceName;
        }
    }
}
