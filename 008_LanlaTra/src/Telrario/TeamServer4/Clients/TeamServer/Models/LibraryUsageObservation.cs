/*
 * Copies a LibraryUsageObservationDTM into a JSON model with an id and a list of names, serialized
 * under "id" and "names".
 */
using DalteNo.TeamServerMessages;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Telrario.TeamServer4.Clients.TeamServer.Models
{
    public class LibraryUsageObservation
    {
        private string id = null;
        private List<String> names = null;

        [JsonProperty("id")]
        public string Id { get => id; set => id = value; }
        [JsonProperty("names")]
        public List<String> Names { get => names; set => names = value; }

        public LibraryUsageObservation(LibraryUsageObservationDTM model)
        {
            Id = model.Id;
            // A null Names on the DTM becomes an empty list, so Names is never null right after
            // construction.
            Names = model.Names ?? new List<string>();
        }

    }
}
