using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace DAL
{
    /// <summary>
    /// Stores files (the models that carry them) by id, one folder per Carpeta under the root named
    /// by the setting BL_ARCHIVOS (default: a folder in the machine's temp folder).
    /// </summary>
    public static class AccesoArchivos
    {
        public enum Carpeta
        {
            Template, Imagenes, Contratos, ContratosLaborales, EmpleadosDocumentos, GestionProveedorDocumentosLegales,
            OtrosDocumentos, SolicitudDocumento, gesDocumentos
        }

        static string Ruta(Carpeta carpeta)
        {
            var raiz = Environment.GetEnvironmentVariable("BL_ARCHIVOS") ?? Path.Combine(Path.GetTempPath(), "bl-archivos");
            return Directory.CreateDirectory(Path.Combine(raiz, carpeta.ToString())).FullName;
        }

        /// <summary>Saves the model under the next free id of the folder and returns that id.</summary>
        public static long? GuardarArchivo(Carpeta carpeta, object model)
        {
            if (model == null)
                return null;
            var ruta = Ruta(carpeta);
            var json = JsonConvert.SerializeObject(model);
            lock (typeof(AccesoArchivos))
            {
                long id = Directory.GetFiles(ruta, "*.json")
                    .Select(f => long.TryParse(Path.GetFileNameWithoutExtension(f), out var n) ? n : 0)
                    .DefaultIfEmpty(0).Max() + 1;
                File.WriteAllText(Path.Combine(ruta, id + ".json"), json);
                return id;
            }
        }

        /// <summary>The model saved under the id, or default when there is none.</summary>
        public static T ConsultarArchivo<T>(Carpeta carpeta, long id)
        {
            var archivo = Path.Combine(Ruta(carpeta), id + ".json");
            return File.Exists(archivo) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(archivo)) : default;
        }
    }
}
