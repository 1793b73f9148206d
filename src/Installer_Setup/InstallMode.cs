/*
 * Install modes; /mode:NAME in Program picks one by its suffix, ignoring case.
 */
namespace Installer
{
	enum InstallMode
	{
		InstallMode_NoHPTools,
		InstallMode_SystemDiags,
		InstallMode_HPBiosUpdate,
		InstallMode_SupportEnvironment
	}
}
