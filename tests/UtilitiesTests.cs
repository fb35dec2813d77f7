/*
 * Unit tests that pin down the observable behaviour of the settings store, string encryption,
 * person validation, and name and date comparison. They also cover the medication catalogue cache,
 * with its matching and dose parsing. The catalogue tests share static cache state, so each test
 * loads a catalogue before it matches anything. The first catalogue test also persists the
 * catalogue to a file under the test environment's AppData folder.
 */
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using PelsaRo.Utilities.Security;
using Xunit;

namespace PelsaRo.Tests;

public class UtilitiesTests
{
    [Fact]
    public void InterfaceSettings_WriteRaisesUpdated_MissingKeyReadsNull()
    {
        var settings = new PelsaRo.Interface.Settings();
        var raised = 0;
        settings.Updated += (_, _) => raised++;

        settings["APIKey"] = "abc";
        // The expected count of 2 covers the indexer write and this Remove of a key that was never
        // added.
        settings.Remove("nothing");

        Assert.Equal(2, raised);
        Assert.Equal("abc", settings["APIKey"]);
        Assert.Null(settings["missing"]);
        // A duplicate Add throws, and the unchanged count below shows that the failed Add raises
        // no event.
        Assert.Throws<ArgumentException>(() => settings.Add("APIKey", "again"));
        Assert.Equal(2, raised);
    }

    [Fact]
    public void Crypto_EncryptThenDecrypt_GivesTextBack()
    {
        var encrypted = Crypto.Encrypt("refresh-token-123");
        // Error is the same string that Decrypt returns for bad input further down.
        Assert.NotEqual("Error", encrypted);
        Assert.NotEqual("refresh-token-123", encrypted);
        Assert.Equal("refresh-token-123", Crypto.Decrypt(encrypted));
        // The same input encrypts to the same output on two calls.
        Assert.Equal(Crypto.EncryptGlobal("practice"), Crypto.EncryptGlobal("practice"));
        Assert.Equal("Error", Crypto.Decrypt("not base64!"));
    }

    [Fact]
    public void Person_DateOfBirthThatIsNoRealDate_FailsRequired()
    {
        var person = new Person { Surname = "Grey", Forename = "Ann", DOBD = "31", DOBM = "4", DOBY = "1990" };
        var errors = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
        // 31 April is not a real date, so validation fails with exactly one error, the Date of
        // Birth message, even though all three parts are filled.
        Assert.False(System.ComponentModel.DataAnnotations.Validator.TryValidateObject(person, new(person), errors, true));
        Assert.Equal("Please provide your Date of Birth.", Assert.Single(errors).ErrorMessage);
        person.DOBD = "30";
        // With the day changed to 30, DOB is built from the three strings as 30 April 1990.
        Assert.Equal(new DateTime(1990, 4, 30), person.DOB);
    }

    [Fact]
    public void Helper_MatchesNamesIgnoringMiddleNamesAccentsAndCase()
    {
        // Only the first forename is compared, and case, surrounding spaces and a trailing full
        // stop are ignored.
        Assert.True(Helper.NamesMatchIgnoringMiddle("Mary Jane", "O'Neil", "mary", " o'neil."));
        Assert.True(Helper.NamesMatchIgnoringMiddle("José", "Smith", "JOSE", "SMITH"));
        // An empty forename and a null one compare as equal.
        Assert.True(Helper.NamesMatchIgnoringMiddle("", "Smith", null!, "Smith"));
        Assert.False(Helper.NamesMatchIgnoringMiddle("Jane", "Smith", "Mary", "Smith"));
        // Extra surname words count, unlike extra forenames.
        Assert.False(Helper.NamesMatchIgnoringMiddle("Jane", "Smith Jones", "Jane", "Smith"));
        // Only the date part is compared, so 23:00 on 2 January equals midnight.
        Assert.True(Helper.SafeDateEquals(new DateTime(2020, 1, 2, 23, 0, 0), new DateTime(2020, 1, 2)));
    }
}

public class MedicationCatalogTests
{
    const string Catalog = "{\"data\":{\"version\":\"v7\",\"medications\":[{\"id\":\"m1\",\"name\":\"Amlodipine\"},{\"id\":\"m2\",\"name\":\"Felodipine M/R\"},{\"id\":\"m3\",\"name\":\"Lercanidipine Hydrochloride\"},{\"id\":\"m4\",\"name\":\"Ramipril\"}]}}";
    // Other tests match Amlodipine and Ramipril against whichever catalogue is loaded, so this one keeps them.

    [Fact]
    public void Catalog_LoadsSavesMatchesAndReadsDose()
    {
        var loaded = MedicationCatalogCache.LoadCatalogJson(Catalog);
        Assert.True(loaded.Success);
        // The version is accepted at the top level or nested under data; v7 matches the loaded
        // catalogue, while v8 does not.
        Assert.True(MedicationCatalogCache.IsCatalogCurrent("{\"version\":\"v7\"}"));
        Assert.False(MedicationCatalogCache.IsCatalogCurrent("{\"data\":{\"version\":\"v8\"}}"));
        var cacheFile = Path.Combine(TestEnvironment.AppData, "PelsaRo", "MedicationCatalog.json");
        Assert.Equal(Catalog, File.ReadAllText(cacheFile));

        // The text 5mg splits into dose 5 and unit mg, once daily in the morning maps to frequency
        // 0 and time 0, and a full-name match scores 0.95.
        var draft = MedicationCatalogCache.CreateImportDraft("Amlodipine 5mg tablets", "One to be taken in the morning once daily");
        Assert.Equal("m1", draft.MatchedMedicationId);
        Assert.Equal(5m, draft.Dose);
        Assert.Equal("mg", draft.Unit);
        Assert.Equal(0, draft.Frequency);
        Assert.Equal(0, draft.TimeOfDay);
        Assert.Equal(0.95m, draft.Confidence);

        // Twice daily maps to frequency 1 and at night to time 1.
        var twice = MedicationCatalogCache.CreateImportDraft("Lercanidipine", "2.5 micrograms twice daily at night");
        Assert.Equal(2.5m, twice.Dose);
        Assert.Equal("micrograms", twice.Unit);
        Assert.Equal(1, twice.Frequency);
        Assert.Equal(1, twice.TimeOfDay);
        // A comma as the decimal separator still reads as 2.5.
        Assert.Equal(2.5m, MedicationCatalogCache.CreateImportDraft("Lercanidipine", "2,5 micrograms daily").Dose);
    }

    [Fact]
    public void Catalog_ModifiedReleaseRulesAndRefusals()
    {
        Assert.True(MedicationCatalogCache.LoadCatalogJson(Catalog, persist: false).Success);
        // A plain entry against a modified-release source scores 0.70, under the threshold.
        Assert.Null(MedicationCatalogCache.Match("Lercanidipine M/R 10mg"));
        // A source with mr and no slash still reaches the M/R entry.
        Assert.Equal("m2", MedicationCatalogCache.Match("felodipine mr 10mg").Medication.Id);
        // A plain source against an M/R entry scores 0.82, which is still a match.
        Assert.Equal(0.82m, MedicationCatalogCache.Match("Felodipine 5mg").Confidence);
        Assert.Null(MedicationCatalogCache.CreateImportDraft("Paracetamol", "daily"));

        Assert.False(MedicationCatalogCache.LoadCatalogJson("{\"medications\":[]}").Success);
        Assert.False(MedicationCatalogCache.LoadCatalogJson("not json").Success);
        // Both failed loads leave the earlier catalogue in place, so Lercanidipine still matches,
        // at 0.88.
        Assert.Equal(0.88m, MedicationCatalogCache.Match("Lercanidipine 10mg").Confidence);

        // The source date is read day first, so 03/04/2024 becomes 3 April in ISO form.
        Assert.Equal("2024-04-03", MedicationCatalogCache.NormalizeSourceDate("03/04/2024"));
        Assert.Null(MedicationCatalogCache.NormalizeSourceDate("someday"));

        // With both formulations listed, an "MR" source takes the M/R entry over the plain name.
        Assert.True(MedicationCatalogCache.LoadCatalogJson(Catalog.Replace("]}}", ",{\"id\":\"m5\",\"name\":\"Felodipine\"}]}}"), persist: false).Success);
        Assert.Equal("m2", MedicationCatalogCache.Match("Felodipine MR 10mg").Medication.Id);
    }
}
