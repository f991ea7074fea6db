/*
 * Holds an outcome as a record with an optional object and error text, both defaulting to null.
 */
using BotLab;
using BotLab.Client;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks.Sources;
using System.Windows;

namespace BotLab.Client;

/// <summary>
/// Being a record, two results with equal Ok and Err values compare as equal.
/// </summary>
public record RunInWinFormResult(System.Object Ok = null, System.String Err = null);
