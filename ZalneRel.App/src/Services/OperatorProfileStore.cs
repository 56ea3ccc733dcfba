/*
 * Reads and writes the operator profile as plain, indented JSON in the local application-data
 * folder. Load never throws: a missing, unreadable or null file gives a default profile, which is
 * returned but not written back. Save creates the folder if needed and overwrites the file.
 */
using System.IO;



using System.Text.Json;



namespace ZalneRel.App.Services;



public sealed class OperatorProfileStore

{

    private static readonly JsonSerializerOptions JsonOptions = new()

    {

        WriteIndented = true

    };



    private readonly string _settingsDirectory;

    private readonly string _settingsFilePath;



    public OperatorProfileStore()

    {

        _settingsDirectory = Path.Combine(

            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),

            "ZalneRel");



        _settingsFilePath = Path.Combine(_settingsDirectory, "operator-profile.json");

    }



    public OperatorProfile Load()

    {

        try

        {

            if (!File.Exists(_settingsFilePath))

            {

                // The default is not saved, so the file appears only after the first Save.
                return CreateDefaultProfile();

            }



            var json = File.ReadAllText(_settingsFilePath);

            return JsonSerializer.Deserialize<OperatorProfile>(json, JsonOptions) ?? CreateDefaultProfile();

        }

        catch

        {

            return CreateDefaultProfile();

        }

    }



    public void Save(OperatorProfile profile)

    {

        Directory.CreateDirectory(_settingsDirectory);

        var json = JsonSerializer.Serialize(profile, JsonOptions);

        File.WriteAllText(_settingsFilePath, json);

    }



    private static OperatorProfile CreateDefaultProfile()

    {

        // Defaults used whenever nothing valid is stored; this LicenseCode is a plain marker
        // string, separate from the licence profile.
        return new OperatorProfile

        {

            OperatorName = "Administrator",

            Organization = "ZalneRel",

            LicenseCode = "UNLICENSED"

        };

    }

}



public sealed class OperatorProfile

{

    public string OperatorName { get; set; } = string.Empty;

    public string Organization { get; set; } = string.Empty;

    public string LicenseCode { get; set; } = string.Empty;

}
