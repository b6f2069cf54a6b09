/*
 * Three release channels, declared as Release, ReleaseCandidate, Alpha.
 */
namespace TalraRel.RLauncher.Model;

public enum ReleaseChannel
{
	Release,
	ReleaseCandidate,
	Alpha,
}
