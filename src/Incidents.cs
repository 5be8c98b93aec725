/*
 * Tracks runtime incidents by key and shows them in one shared status window. Raise records or
 * reopens an incident and may open the window, while Resolve records proof of recovery. Both
 * change the shared Items dictionary. Every 15 seconds the window's timer reads that dictionary to
 * redraw its text and background colour. The window closes itself once every incident has held
 * proven recovery for five minutes.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
namespace UsbAuswerfen;
internal static class Incidents
{
  /// <summary>
  /// Items holds one Incident per key, so a repeated Raise updates the existing entry. window is
  /// non-null only while the status form is open, and Raise builds a new form only when it is null,
  /// so at most one exists.
  /// </summary>
  internal static readonly Dictionary<string,Incident> Items=new();static Form? window;
  /// <summary>
  /// Raise does not touch Occurred, and it clears Resolved and ResolvedTick, so a recurring error
  /// reopens the incident. A window opens only inside a running message loop, when none is open,
  /// and once per key per day: incident-daily.json maps each key to the date it was last shown. If
  /// that file fails, today stays true and the window is shown anyway. The close check compares
  /// each incident's latest proof with its first confirmation. For example, resolved at 10:00 and
  /// proven again at 10:06 gives six minutes, so the window closes on the next tick.
  /// </summary>
  internal static void Raise(string key,string message){if(!Items.TryGetValue(key,out var i))Items[key]=i=new Incident{Key=key};i.Message=message;i.Checked=DateTime.Now;i.Resolved=null;i.ResolvedTick=null;RuntimeSafety.Diagnostic("incident="+key+" "+message);var today=true;if(Application.MessageLoop&&window==null){try{var p=Path.Combine(Storage.Home,"incident-daily.json");var days=File.Exists(p)?JsonSerializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(p))??new():new();var day=DateTime.Today.ToString("yyyy-MM-dd");today=days.GetValueOrDefault(key)!=day;if(today){days[key]=day;Storage.Write("incident-daily.json",JsonSerializer.Serialize(days));}}catch(Exception ex){RuntimeSafety.Diagnostic("Incident persistence unavailable: "+ex.GetType().Name);}}if(Application.MessageLoop&&window==null&&today){Form f=new(){Text="USB-Auswerfen - "+RuntimeSafety.T("Betriebsstatus","Operational status"),Size=new(760,480),TopMost=true};window=f;TextBox t=new(){Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill};f.Controls.Add(t);var timer=new System.Windows.Forms.Timer{Interval=15000};void Refresh(){t.Text=string.Join("\r\n\r\n",Items.Values.Select(i=>RuntimeSafety.Context(i.Message)+$"\r\n{RuntimeSafety.T("Fehlerzeitpunkt","Error time")}: {i.Occurred:yyyy-MM-dd HH:mm:ss}\r\n"+$"{RuntimeSafety.T("Letzte Prüfung","Last checked")}: {i.Checked:yyyy-MM-dd HH:mm:ss}\r\n"+(i.Resolved==null?RuntimeSafety.T("Status: offen / Behebung nicht bestätigt","Status: open / recovery unconfirmed"):RuntimeSafety.T($"Status: nachweislich behoben seit {i.Resolved:yyyy-MM-dd HH:mm:ss}",$"Status: recovery confirmed at {i.Resolved:yyyy-MM-dd HH:mm:ss}"))+(i.ResolvedTick.HasValue?$"\r\n{RuntimeSafety.T("Schließen in","Closing in")}: {Math.Max(0,300-Stopwatch.GetElapsedTime(i.ResolvedTick.Value).TotalSeconds):0}s":"")));if(window==null)return;window.BackColor=Items.Values.All(i=>i.Resolved!=null)?Color.Honeydew:Color.MistyRose;if(Items.Count>0&&Items.Values.All(i=>i.ResolvedTick!=null&&i.LastProofTick!=null&&Stopwatch.GetElapsedTime(i.ResolvedTick.Value,i.LastProofTick.Value).TotalMinutes>=5)){RuntimeSafety.Diagnostic("Confirmed incidents automatically closed after five minutes.");window.Close();}}timer.Tick+=(_,_)=>Refresh();window.FormClosed+=(_,_)=>{timer.Dispose();window=null;};Refresh();timer.Start();window.Show();}
  }
  /// <summary>
  /// Unknown keys are ignored. Every call refreshes Checked and LastProofTick. Only the first call
  /// after a Raise sets Resolved and ResolvedTick, so the five-minute span runs from the first
  /// confirmation to the latest proof.
  /// </summary>
  internal static void Resolve(string key){if(!Items.TryGetValue(key,out var i))return;i.Checked=DateTime.Now;i.LastProofTick=Stopwatch.GetTimestamp();if(i.Resolved==null){i.Resolved=DateTime.Now;i.ResolvedTick=Stopwatch.GetTimestamp();RuntimeSafety.Diagnostic("recovered="+key);}}
}
