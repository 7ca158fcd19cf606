/*
 * Tests for approval hierarchies of the quotation type. They cover creation, listing and lookup,
 * the profitability check, editing of approver groups, and the rule that only one active hierarchy
 * may hold a given company, client and cost-centre scope. xUnit builds a new instance for each
 * test, so every test gets its own client, approver and business object. The static lookups are
 * imported from `JerarquiaAprobacionBl` and called unqualified.
 */
using BL.Gestion;
using BL.Tests.Parametrizacion;
using PPE.Utils;
using static BL.Gestion.JerarquiaAprobacionBl;

namespace BL.Tests.Gestion
{
    public class JerarquiaAprobacionBlTests
    {
        readonly JerarquiaAprobacionBl bl = new JerarquiaAprobacionBl(Db.Sesion());
        readonly Cliente cliente = new Cliente();
        readonly Usuario aprobador = new Usuario();

        /// <summary>
        /// Builds a quotation hierarchy at 10% profitability with a single group in order 1 that
        /// contains the approver. Scope arrays left null mean that part of the scope is not set.
        /// </summary>
        dynamic Modelo(long[] empresas, long[] clientes = null, long[] centros = null) => Db.Modelo(new
        {
            JerarquiaAprobacionTipoId = (long)JerarquiaAprobacionTipo.Cotizacion, Empresas = empresas, Clientes = clientes, CentrosCosto = centros, PorcentajeRentabilidad = 10f,
            Grupos = new List<dynamic> { Db.Modelo(new { Grupo = "Directores", Orden = 1, PosicionRentabilidadId = (int?)1, Usuarios = new[] { aprobador.Id } }) }
        });

        [Fact]
        public void CrearConsultarYEditar()
        {
            long centro = Db.Insertar("ges_empresas_centros_costo", new { GesEmpresaId = cliente.EmpresaId, Nombre = "Centro" });
            Assert.Equal(TransactionState.Ok, bl.Crear(Modelo(new[] { cliente.EmpresaId }, new[] { cliente.Id }, new[] { centro })).State);
            // The id is found by the exact company, client, cost centre and type that were just
            // created.
            long? id = ConsultarJerarquiaAprobacionId(cliente.EmpresaId, cliente.Id, centro, JerarquiaAprobacionTipo.Cotizacion);

            var request = Catalogo.Buscar(cliente.Nombre);
            Assert.Equal(id, Convert.ToInt64(Db.Filas(bl.Listar<dynamic>(request, (long)JerarquiaAprobacionTipo.Cotizacion).Result).Single()["Id"]));
            dynamic leida = bl.Consultar<dynamic>(id.Value).Result;
            Assert.Equal(("Centro", 10m), ((string)leida.CentroCosto, (decimal)leida.PorcentajeRentabilidad));
            dynamic grupo = Db.Filas(bl.ListarGrupos<dynamic, dynamic>(id.Value).Result).Single();
            Assert.Equal(aprobador.Nombre, (string)((IEnumerable<dynamic>)grupo.Usuarios).Single().Nombre);
            Assert.True(ExistenGruposUsuariosPorJerarquiaAprobacionId(id.Value));
            // With 10 stored, the check passes for 15 and fails for 5.
            Assert.True(ConsultarJerarquiaAprobacionRentabilidadPosicion(id.Value, 15f));
            Assert.False(ConsultarJerarquiaAprobacionRentabilidadPosicion(id.Value, 5f));

            // Editing replaces the groups and, for a quotation, the profitability.
            var otro = new Usuario();
            dynamic cambio = Db.Modelo(new { Id = id.Value, PorcentajeRentabilidad = 20f, Grupos = new List<dynamic> { Db.Modelo(new { Grupo = "Gerencia", Orden = 1, PosicionRentabilidadId = (int?)null, Usuarios = new[] { aprobador.Id, otro.Id } }) } });
            // A successful edit reports `Commited`, not `Ok`.
            Assert.Equal(TransactionState.Commited, bl.Editar(cambio).State);
            grupo = Db.Filas(bl.ListarGrupos<dynamic, dynamic>(id.Value).Result).Single();
            // The old group is gone: one group remains, with the new name and two users.
            Assert.Equal(("Gerencia", 2), ((string)grupo.Grupo, ((IEnumerable<dynamic>)grupo.Usuarios).Count()));
            Assert.Equal(20m, (decimal)((dynamic)bl.Consultar<dynamic>(id.Value).Result).PorcentajeRentabilidad);
        }

        [Fact]
        public void UnaJerarquiaActivaPorAlcance()
        {
            // A model with no companies and no clients is refused with the generic error message.
            Assert.Equal("Ocurrio un error, por favor comuniquese con el administrador.", bl.Crear(Modelo(null)).Message);
            Assert.Equal(TransactionState.Ok, bl.Crear(Modelo(null, new[] { cliente.Id })).State);
            // A second active hierarchy for the same client is refused with a client-specific
            // message.
            Assert.Equal("Ya existe una Jerarquia de Aprobacion con este Cliente", bl.Crear(Modelo(null, new[] { cliente.Id })).Message);

            // A lookup with a company and cost centre of no hierarchy falls back to the client's.
            long id = ConsultarJerarquiaAprobacionId(Empresas.Nueva(), cliente.Id, 0, JerarquiaAprobacionTipo.Cotizacion).Value;
            // The id found through the fallback belongs to the hierarchy that was created for the
            // client.
            Assert.Equal(cliente.Id, ConsultarClienteId(id));
            Assert.Equal(TransactionState.Ok, bl.CambiarEstado(Db.Modelo(new { Id = id, Estado = false })).State);
            // An inactive hierarchy does not hold its scope.
            Assert.Equal(TransactionState.Ok, bl.Crear(Modelo(null, new[] { cliente.Id })).State);
            // Reactivating the old hierarchy is refused, because the newer active one now holds
            // the same scope.
            Assert.Equal("Ya existe una Jerarquia de Aprobacion con la misma (Empresa, Cliente y Centro de Costo)", bl.CambiarEstado(Db.Modelo(new { Id = id, Estado = true })).Message);
        }
    }
}
