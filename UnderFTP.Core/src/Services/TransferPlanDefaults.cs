/*
 * Brings already-built transfer items in line with current settings, in place. Ask becomes
 * Overwrite when confirmation is off, a zero or negative retry count takes the settings value,
 * temp-file use can only be switched off (&=), and verification is added only to items that had
 * None.
 */
using UnderFTP.Core.Models;

namespace UnderFTP.Core.Services;

public static class TransferPlanDefaults
{
    public static void Apply(IEnumerable<TransferItem> plan, AppSettings settings)
    {
        foreach (var item in plan)
        {
            if (item.Conflict == ConflictPolicy.Ask && !settings.ConfirmOverwrite)
            {
                item.Conflict = ConflictPolicy.Overwrite;
            }

            if (item.MaxRetries <= 0)
            {
                item.MaxRetries = settings.MaxRetries;
            }

            item.UseTempFile &= settings.UseTempUploads;
            if (item.Verification == TransferVerification.None && settings.VerifyTransfers)
            {
                item.Verification = settings.VerifyWithChecksum
                    ? TransferVerification.Checksum
                    : TransferVerification.SizeOnly;
            }
        }
    }
}
