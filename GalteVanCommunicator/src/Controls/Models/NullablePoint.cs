/*
 * Pairs a nullable X and a nullable Y as one value.
 */
using System.Text.Json.Serialization;

namespace GalteVan.Communicator.Controls.Models;

public record struct NullablePoint(double? X, double? Y);
