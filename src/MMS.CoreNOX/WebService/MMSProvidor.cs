/*
 * Names the two license kinds that MmsClm.ClmCheckout can check out.
 */
namespace MMS
{
	public enum MmsLicenseType
	{
		MmsConnect,
		MmsServer
	}
}
