/*
 * Defines a positional record that bundles a device's Sku, Name and Kind with its PlanBlock list.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Identity.Client;
using static ValsaNex.Features.Graph.SwitchModels;
namespace ValsaNex.Features.Graph;

/// <summary>
/// Record equality compares Blocks by list reference, so two targets with equal block contents
/// still differ.
/// </summary>
public sealed record DeviceTarget(string Sku, string Name, List<PlanBlock> Blocks, string Kind);
