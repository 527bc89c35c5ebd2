/*
 * Maps a culture name to one of the supported locale tags, falling back to en-US, and treats only
 * Persian as right-to-left.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Renmenia.Globals;

internal static class LocalePolicy {
    public static string Resolve(string name) {
        var lower = (name ?? string.Empty).Trim().Replace('_', '-').ToLowerInvariant();
        var parts = lower.Split('-');
        var language = parts[0];
        if (language == "zh") {
            var region = string.Empty;
            // A Chinese script subtag decides the result at once. Otherwise a two-letter region of
            // tw, hk or mo means traditional Chinese, and scanning stops at a one-letter subtag.
            // Examples: zh_Hant_TW gives zh-TW and zh-SG gives zh-CN.
            for (var i = 1; i < parts.Length && parts[i].Length != 1; i++) {
                if (parts[i] is "hant" or "cht") { return "zh-TW"; }
                if (parts[i] is "hans" or "chs") { return "zh-CN"; }
                if (parts[i].Length == 2) { region = parts[i]; }
            }
            return region is "tw" or "hk" or "mo" ? "zh-TW" : "zh-CN";
        }
        return language switch {
            "zh" => "zh-CN",
            "ja" => "ja-JP",
            "ko" => "ko-KR",
            "fr" => "fr-FR",
            "de" => "de-DE",
            "it" => "it-IT",
            "ru" => "ru-RU",
            "fa" => "fa-IR",
            "tr" => "tr-TR",
            "tk" => "tk-TM",
            _ => "en-US"
        };
    }

    public static bool IsRightToLeft(string name) => Resolve(name) == "fa-IR";
}
