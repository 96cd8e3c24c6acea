/*
 * Registers one named ModbusTcpOptItem per child section, with the section key as the name;
 * ModbusTcpClientCtrl looks up its settings under that same name, its device name.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace CalbeTia.ModbusTcp.Options
{
    public static class ModBusTcpServiceCollectionExtesions
    {
        public static IServiceCollection AddModbusTcpDevices(this IServiceCollection services, IConfiguration modbusTcpsConfig)
        {
            foreach (IConfigurationSection section in modbusTcpsConfig.GetChildren())
            {
                services.AddOptions<ModbusTcpOptItem>(section.Key)
                    .Bind(section);
            }

            return services;
        }
    }
}
