/*
 * Refuses a training database where a business database is required (backup, restore, company
 * start): a database whose AppSettings hold the training session key is a training copy.
 */
using System.Data.Common;
using SELVOBEX.POS.Domain.Settings;

namespace SELVOBEX.POS.Persistence.Services;

public static class DatabaseTrainingGuard
{
    /// <summary>Throws when the open connection's AppSettings carry Training.SessionId.</summary>
    public static void RequireBusinessDatabase(DbConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM AppSettings WHERE Key=$key";
        var key = command.CreateParameter(); key.ParameterName = "$key"; key.Value = TrainingSessionData.SessionKey;
        command.Parameters.Add(key);
        if (Convert.ToInt64(command.ExecuteScalar()) > 0)
            throw new InvalidDataException("هذه قاعدة تدريب وليست قاعدة المنشأة الفعلية. / This is a training database, not the company's business database.");
    }
}
