/*
 * Checks the shared Loc instance: it starts in French, switches to English, hands back unknown
 * keys unchanged and fills placeholders through Format, and a language change raises exactly one
 * PropertyChanged. Language and handler are restored in finally because Loc.Current is shared by
 * every test.
 */
using System.ComponentModel;
using CopyMoveTool.Services;

namespace CopyMoveTool.Tests;

public class LocTests
{
    [Fact]
    public void English_GivesEnglishTexts_UnknownKeysComeBack_AndTheChangeIsAnnounced()
    {
        List<string?> changed = new();
        PropertyChangedEventHandler handler = (_, e) => changed.Add(e.PropertyName);
        Loc.Current.PropertyChanged += handler;
        try
        {
            Assert.Equal("Copier", Loc.Current["Copy"]);
            Loc.Current.Language = AppLanguage.English;

            Assert.Equal("Copy", Loc.Current["Copy"]);
            Assert.Equal("3 / 4 file(s)", Loc.Current.Format("ProgressCountFormat", 3, 4));
            Assert.Equal("NoSuchKey", Loc.Current["NoSuchKey"]);
            Assert.Single(changed);
        }
        finally
        {
            Loc.Current.Language = AppLanguage.French;
            Loc.Current.PropertyChanged -= handler;
        }
    }
}
