/*
 * Asks each patch server from the client folder in turn and returns the first non-empty zone list,
 * logging each count or failure through the Updater. If none yields zones, it falls back to a
 * single zone built from the Master setting. Without a Master setting it throws an IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ShaolinLauncher
{
    /// <summary>Find zones through the patch servers listed in the client's patchlist.ini.</summary>
    internal static class ServerLookup
    {
        public static List<Zone> Zones(Settings s, Updater log)
        {
            var failures = new List<string>();
            foreach (var p in ClientFiles.PatchServers(s.ClientDir))
            {
                try
                {
                    var zones = GameNet.QueryZones(p.Ip, p.Port);
                    log.Write("zones from " + p.Ip + ":" + p.Port + ": " + zones.Count);
                    // An empty list does not end the search; the next server is tried.
                    if (zones.Count > 0) return zones;
                }
                catch (Exception ex)
                {
                    failures.Add(p.Ip + ":" + p.Port + " " + ex.Message);
                    log.Write("zones from " + p.Ip + ":" + p.Port + " failed: " + ex.Message);
                }
            }
            if (s.Master.Length > 0)
            {
                int cut = s.Master.LastIndexOf(':');
                var z = new Zone();
                z.Name = "主伺服器";
                z.Ip = cut > 0 ? s.Master.Substring(0, cut) : s.Master;
                z.Port = cut > 0 ? int.Parse(s.Master.Substring(cut + 1)) : 37777;
                return new List<Zone>(new[] { z });
            }
            // No recorded failures means either no patch servers were listed or every one returned
            // an empty list.
            if (failures.Count == 0)
                throw new IOException("找不到 patchlist.ini 裡的更新伺服器設定。");
            throw new IOException("無法連線到更新伺服器 " + failures[0] + "\n"
                + "請確認網路，或稍後按「重新整理」。");
        }
    }
}
