/*
 * Maps a free-text CAD error message and an attempt count to a recovery decision: a category
 * label, a Spanish hint for the next step, and whether another attempt is permitted. Matching uses
 * lower-cased substring checks in a fixed order, so the first matching keyword group decides the
 * category.
 */
using System;

namespace GarsaLor
{
    /// <summary>
    /// Plain result holder filled by Classify; Hint always ends up non-null because every branch
    /// sets it.
    /// </summary>
    internal sealed class CadRecoveryDecision
    {
        public string Category { get; set; }
        public string Hint { get; set; }
        public bool RetryAllowed { get; set; }
    }

    internal static class CadRecoveryPolicy
    {
        public static CadRecoveryDecision Classify(string error, int attempts, int maximumAttempts)
        {
            // A null message becomes empty, which matches no keyword and falls to the generic
            // tool_failure hint.
            string normalized = (error ?? "").ToLowerInvariant();
            CadRecoveryDecision decision = new CadRecoveryDecision
            {
                Category = "tool_failure",
                RetryAllowed = attempts < maximumAttempts
            };

            // Order matters: a message containing both "croquis" and "plano" is classed
            // invalid_sketch because that test runs first. This first branch also ignores the
            // attempt count and forbids retrying outright.
            if (normalized.Contains("no se pudo crear una rosca helicoidal valida") ||
                normalized.Contains("se creo la cabeza y la cana"))
            {
                decision.Category = "validated_geometry_failure";
                decision.Hint = "La herramienta especializada ya agoto y revirtio sus variantes geometricas internas. No repitas la misma operacion; informa el fallo sin dejar geometria parcial.";
                decision.RetryAllowed = false;
            }
            else if (normalized.Contains("croquis") || normalized.Contains("sketch") || normalized.Contains("perfil cerrado"))
            {
                decision.Category = "invalid_sketch";
                decision.Hint = "Comprueba que el croquis correcto este cerrado, seleccionado y fuera del modo edicion antes de crear el feature.";
            }
            else if (normalized.Contains("direccion") || normalized.Contains("direction") || normalized.Contains("cruce el solido"))
            {
                decision.Category = "wrong_direction";
                decision.Hint = "Reintenta con la direccion opuesta o usa una condicion pasante validada.";
            }
            else if (normalized.Contains("fuera") || normalized.Contains("solap") || normalized.Contains("menor que") || normalized.Contains("mayor que"))
            {
                decision.Category = "invalid_dimensions";
                decision.Hint = "Respeta los limites numericos devueltos por la herramienta y conserva las medidas explicitas del usuario.";
            }
            else if (normalized.Contains("seleccion") || normalized.Contains("cara") || normalized.Contains("plano"))
            {
                decision.Category = "invalid_reference";
                decision.Hint = "Actualiza el estado CAD y vuelve a seleccionar una referencia geometrica compatible.";
            }
            else if (normalized.Contains("timeout") || normalized.Contains("tiempo") || normalized.Contains("no respondio"))
            {
                decision.Category = "provider_timeout";
                decision.Hint = "Reduce el contexto y reintenta la llamada sin repetir operaciones CAD ya confirmadas.";
            }
            else if (normalized.Contains("null"))
            {
                decision.Category = "solidworks_null_feature";
                decision.Hint = "La API rechazo el feature. Inspecciona precondiciones, perfil y referencia antes de elegir una alternativa.";
            }
            else
            {
                decision.Hint = "Inspecciona el estado actualizado, corrige argumentos y evita repetir exactamente la misma llamada.";
            }

            // Runs after the category is chosen, so the limit note is appended to any hint,
            // including the geometry-failure one whose retry flag was forced off.
            if (!decision.RetryAllowed)
                decision.Hint += " Se alcanzo el limite de reintentos para esta operacion.";
            return decision;
        }
    }
}
