using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace GarsaLor {
  internal sealed partial class SolidWorksAgentToolset {
    private void RegisterMcpCompatibleTools() {
      _tools.Add(UiTool("echo", "Devuelve el mensaje recibido. Sirve para probar que el agente puede llamar herramientas.", "{ \"message\": \"texto\" }", false, args => Ok(new { message = S(args, "message", "") })));
      // A dirty active document is persisted first, and the switch is aborted if that fails.
      _tools.Add(UiTool("activate_document_by_name", "Activa un documento abierto por titulo o nombre de archivo.", "{ \"componentName\": \"Pieza1\" }", false, args => { var sw = Sw(); var current = sw.ActiveDoc as ModelDoc2; string persistError; if (!TryPersistDirtyDocument(current, out persistError)) return Error(persistError); var name = S(args, "componentName", S(args, "name", "")); if (string.IsNullOrWhiteSpace(name)) return Error("componentName es obligatorio."); int errors = 0; var doc = sw.ActivateDoc3(name, false, (int)swRebuildOnActivation_e.swUserDecision, ref errors) as ModelDoc2; if (doc == null) return Error("No se pudo activar el documento '" + name + "'. errors=" + errors.ToString()); return Ok(new { title = doc.GetTitle(), path = doc.GetPathName(), errors }); }));
      _tools.Add(UiTool("activate_part_edit_in_assembly", "Activa un componente para editarlo dentro del contexto de un ensamblaje.", "{ \"componentName\": \"Componente-1\" }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; var asm = doc as AssemblyDoc; if (doc == null || asm == null) return Error("El documento activo no es un ensamblaje."); var name = S(args, "componentName", ""); if (string.IsNullOrWhiteSpace(name)) return Error("componentName es obligatorio."); var component = asm.GetComponentByName(name) as Component2; if (component == null) return Error("No se encontro el componente '" + name + "'."); doc.ClearSelection2(true); if (!component.Select4(false, null, false)) return Error("No se pudo seleccionar el componente."); int errors = 0; int action = asm.EditPart2(true, false, ref errors); return Ok(new { component = name, action, errors }); }));
      _tools.Add(UiTool("exit_assembly_edit_context", "Sale del contexto de edicion de pieza dentro de un ensamblaje.", "{}", true, _ => { var doc = Sw().ActiveDoc as AssemblyDoc; if (doc == null) return Error("El documento activo no es un ensamblaje."); doc.EditAssembly(); return Ok(null); }));
      _tools.Add(UiTool("clear_selection", "Limpia toda la seleccion activa.", "{}", false, _ => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); doc.ClearSelection2(true); return Ok(null); }));
      // The 5000-step cap bounds the walk over the feature list. Both sketch and profile feature
      // type names are counted as sketches.
      _tools.Add(UiTool("get_sketch_features", "Lista los croquis del documento activo.", "{}", false, _ => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); var list = new List<object>(); var f = doc.FirstFeature() as Feature; for (int i = 0; f != null && i++ < 5000; f = f.GetNextFeature() as Feature) { var type = f.GetTypeName2() ?? ""; if (type.IndexOf("Sketch", StringComparison.OrdinalIgnoreCase) >= 0 || type.IndexOf("ProfileFeature", StringComparison.OrdinalIgnoreCase) >= 0) list.Add(new { name = f.Name, type }); } return Ok(new { count = list.Count, sketches = list }); }));
      _tools.Add(UiTool("create_annular_disc", "Crea en una sola operacion un disco o anillo parametrico, con diametro exterior, hueco central opcional y espesor. Es la base fiable para rotores, poleas, arandelas, bridas y piezas circulares delgadas.", "{ \"outer_diameter\": <m>, \"inner_diameter\": <m; 0 para disco macizo>, \"thickness\": <m>, \"plane\": \"Top|Front|Right opcional\" }", true, args => {
        var sw = Sw(); var doc = sw.ActiveDoc as ModelDoc2; if (doc == null || doc.GetType() != (int)swDocumentTypes_e.swDocPART) return Error("create_annular_disc necesita una pieza activa. Usa create_new_part primero.");
        double outer = LengthArg(args, "outer_diameter", 0.0); double inner = LengthArg(args, "inner_diameter", 0.0); double thickness = LengthArg(args, "thickness", 0.0); string plane = S(args, "plane", "Top");
        // Thickness must be below a quarter of the outer diameter. For example, with a 0.1 m disc,
        // 0.025 m is rejected and 0.02 m is accepted.
        if (outer <= 0) return Error("outer_diameter debe ser > 0 en metros."); if (thickness <= 0) return Error("thickness debe ser > 0 en metros."); if (inner < 0 || inner >= outer) return Error("inner_diameter debe ser >= 0 y menor que outer_diameter."); if (thickness >= outer * 0.25) return Error("El espesor es desproporcionado para un disco. Debe ser menor que el 25% del diametro exterior.");
        var ext = doc.Extension; var skMgr = doc.SketchManager; var featMgr = doc.FeatureManager; if (ext == null || skMgr == null || featMgr == null) return Error("No se pudo acceder a SketchManager/FeatureManager.");
        doc.ClearSelection2(true); string planeName = PlaneFeatureName(plane); if (!ext.SelectByID2(planeName, "PLANE", 0, 0, 0, false, 0, null, 0)) return Error("No se pudo seleccionar el plano " + plane + ".");
        skMgr.InsertSketch(true); var outerCircle = skMgr.CreateCircle(0, 0, 0, outer / 2.0, 0, 0); object innerCircle = null; if (inner > 0) innerCircle = skMgr.CreateCircle(0, 0, 0, inner / 2.0, 0, 0); skMgr.InsertSketch(true);
        // The sketch is remembered before the result checks so that every failure path below can
        // delete it. This avoids leaving an orphan sketch in the tree.
        RememberSketch(doc);
        // && binds tighter than ||, so the inner circle is checked only when a bore was requested.
        // A solid disc fails only when the outer circle is missing.
        if (outerCircle == null || inner > 0 && innerCircle == null) {
          DeleteRememberedSketch(doc);
          return Error("SolidWorks no pudo crear los perfiles circulares cerrados del disco.");
        }
        if (!SelectLastSketch(doc)) return Error("No se pudo seleccionar el croquis del disco.");
        var feat = featMgr.FeatureExtrusion3(true, false, false, (int)swEndConditions_e.swEndCondBlind, 0, thickness, 0, false, false, false, false, 0, 0, false, false, false, false, BoolArg(args, "merge", true), true, true, (int)swStartConditions_e.swStartSketchPlane, 0, false);
        if (feat == null) {
          DeleteRememberedSketch(doc);
          return Error("No se pudo extruir el disco anular.");
        }
        // The depth hint and the sketch name are cleared once they are consumed. Otherwise a later
        // create_extrusion would reuse this sketch's depth or selection.
        _lastSketchDepthHint = 0.0; _lastSketchName = null;
        // This state is what cut_radial_slot_pattern and cut_circular_hole_pattern later read for
        // their defaults and bounds. It is replaced on every successful disc.
        _lastAnnularDisc = new AnnularDiscState {
          DocumentTitle = doc.GetTitle(), Plane = plane, OuterDiameter = outer,
          InnerDiameter = inner, Thickness = thickness
        };
        doc.EditRebuild3(); return Ok(new { feature = feat.Name, outer_diameter = outer, inner_diameter = inner, thickness, radial_width_mm = (outer - inner) / 2.0, plane });
      }));
      _tools.Add(UiTool("cut_radial_slot_pattern", "Corta en una sola operacion un patron circular de ranuras oblongas radiales sobre un disco o anillo. Valida que todas las ranuras queden dentro del material y devuelve limites claros si los parametros no caben.", "{ \"count\": <2..64>, \"center_radius\": <m opcional>, \"slot_length\": <m opcional>, \"slot_width\": <m opcional>, \"angular_offset_degrees\": <grados opcional>, \"outer_diameter\": <m opcional>, \"inner_diameter\": <m opcional>, \"plane\": \"Top|Front|Right opcional\" }", true, args => {
        var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null || doc.GetType() != (int)swDocumentTypes_e.swDocPART) return Error("cut_radial_slot_pattern necesita una pieza activa.");
        // Disc state is reused only when its title matches the active document. This stops
        // dimensions from a disc built in a different part being applied here.
        bool hasState = _lastAnnularDisc != null && string.Equals(_lastAnnularDisc.DocumentTitle, doc.GetTitle(), StringComparison.OrdinalIgnoreCase);
        // Explicit arguments always win over the remembered disc. Without state and without
        // arguments, the outer diameter stays 0 and the check below rejects the call.
        double outer = LengthArg(args, "outer_diameter", hasState ? _lastAnnularDisc.OuterDiameter : 0.0);
        double inner = LengthArg(args, "inner_diameter", hasState ? _lastAnnularDisc.InnerDiameter : 0.0);
        string plane = S(args, "plane", hasState ? _lastAnnularDisc.Plane : "Top"); int count = IntArg(args, "count", 0);
        if (outer <= 0) return Error("No se conoce el diametro exterior. Usa create_annular_disc antes o envia outer_diameter.");
        if (inner < 0 || inner >= outer) return Error("inner_diameter debe ser >= 0 y menor que outer_diameter."); if (count < 2 || count > 64) return Error("count debe estar entre 2 y 64.");
        double radialOuter=outer/2.0, radialInner=inner/2.0, radialWidth=radialOuter-radialInner, meanRadius=(radialInner+radialOuter)/2.0;
        double angularPitch=2*Math.PI*Math.Max(meanRadius,1e-6)/count;
        // Worked example for outer 0.2 m, inner 0.1 m and count 8. The band is 0.05 m wide and the
        // mean radius is 0.075 m, which gives a pitch of about 0.0589 m. The derived width is
        // min(max(0.001, 0.006), max(0.0008, 0.0265)), which is 0.006 m. The 1 mm and 0.8 mm
        // floors stop a very narrow band or a very dense pattern from producing a near-zero width.
        double derivedWidth=Math.Min(Math.Max(0.001,radialWidth*0.12),Math.Max(0.0008,angularPitch*0.45));
        // Continuing the example, the side margin is max(0.0045, 0.0015), which is 0.0045 m. The
        // margin scales with the slot width so that the rounded slot ends keep solid material on
        // both rims.
        double slotWidth=LengthArg(args,"slot_width",derivedWidth); double sideMargin=Math.Max(slotWidth*0.75,radialOuter*0.015);
        // With a 0.0045 m margin the usable band runs from 0.0545 m to 0.0955 m, so allowedLength
        // is 0.041 m. It can come out zero or negative when the margins eat the whole band, and a
        // later check catches that case.
        double allowedInner=radialInner+sideMargin, allowedOuter=radialOuter-sideMargin, allowedLength=allowedOuter-allowedInner;
        // The default length is 58% of the usable band, which is about 0.0238 m in the example.
        // The default centre is the middle of the usable band, 0.075 m, so default slots always
        // sit inside the allowed limits.
        double length=LengthArg(args,"slot_length",allowedLength*0.58); double centerR=LengthArg(args,"center_radius",(allowedInner+allowedOuter)/2.0);
        double offset=D(args,"angular_offset_degrees",0)*Math.PI/180.0;
        // The check rejects widths at or above 45% of the band, but the message reports 44% as the
        // recommended maximum. Values are shown in millimetres with invariant formatting so the
        // decimal separator does not depend on the machine's locale.
        if (slotWidth<=0 || slotWidth>=radialWidth*0.45) return Error("slot_width no cabe de forma profesional en la banda. Maximo recomendado: "+(radialWidth*0.44*1000).ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)+" mm.");
        if (allowedLength<=0 || length<=0 || length>=allowedLength) return Error("slot_length no cabe en la banda radial. Debe ser menor que "+(Math.Max(0,allowedLength)*1000).ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)+" mm.");
        // rStart and rEnd are the radii of the two arc centres; in the example they are about
        // 0.0631 m and 0.0869 m. The error message gives the centre_radius range that would keep
        // both inside the usable band for the current length.
        double rStart=centerR-length/2.0, rEnd=centerR+length/2.0; if (rStart<allowedInner || rEnd>allowedOuter) return Error("La ranura sale fuera del material. Usa center_radius entre "+((allowedInner+length/2.0)*1000).ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)+" y "+((allowedOuter-length/2.0)*1000).ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)+" mm para slot_length="+(length*1000).ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)+" mm.");
        // This pitch is measured at the slot centre radius rather than at the mean radius. A
        // user-supplied center_radius can move the slots inward, where adjacent slots are closer
        // together. The 1e-6 floor avoids a zero pitch when the radius is zero.
        double angularPitchCenter=2*Math.PI*Math.Max(centerR,1e-6)/count;
        // In the example the pitch is 0.0589 m, so the limit is about 0.0424 m and the 0.006 m
        // width passes. Widths at or above 72% of the pitch are rejected.
        if (slotWidth>=angularPitchCenter*0.72) return Error("Las ranuras se solaparian. Reduce count o slot_width; separacion disponible por ranura: "+(angularPitchCenter*1000).ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)+" mm.");
        var ext = doc.Extension; var skMgr = doc.SketchManager; if (ext == null || skMgr == null) return Error("No se pudo acceder al croquis de la pieza."); doc.ClearSelection2(true);
        string planeName = PlaneFeatureName(plane); if (!ext.SelectByID2(planeName, "PLANE", 0, 0, 0, false, 0, null, 0)) return Error("No se pudo seleccionar el plano " + plane + " para las ranuras.");
        skMgr.InsertSketch(true); bool allCandidatesCreated = true;
        // Slot i lies along angle offset + 2πi/count, running from rStart to rEnd on that ray.
        // Because of the && short-circuit, once one slot fails no further slots are created, and
        // the whole sketch is then deleted below.
        for (int i=0;i<count;i++) { double a=offset+2*Math.PI*i/count; double c=Math.Cos(a), s=Math.Sin(a); allCandidatesCreated = allCandidatesCreated && CreateClosedSketchSlot(skMgr,rStart*c,rStart*s,rEnd*c,rEnd*s,slotWidth); }
        skMgr.InsertSketch(true);
        RememberSketch(doc);
        if (!allCandidatesCreated) {
          DeleteRememberedSketch(doc);
          return Error("SolidWorks no pudo crear todos los perfiles cerrados del patron de ranuras.");
        }
        if (!SelectLastSketch(doc)) return Error("No se pudo seleccionar el croquis del patron de ranuras.");
        var cut=CutSelectedSketch(doc,0,true,false);
        if(cut==null){
          DeleteRememberedSketch(doc);
          return Error("No se pudo cortar el patron radial a traves del disco en ninguna direccion.");
        }
        // The same clearing step as after the disc, so the slot sketch is not picked up again by a
        // later extrusion.
        _lastSketchDepthHint = 0.0; _lastSketchName = null;
        doc.EditRebuild3();
        return Ok(new { feature = cut.Name, count, center_radius_mm = centerR, slot_length_mm = length, slot_width_mm = slotWidth, angular_offset_degrees = offset*180.0/Math.PI, applied = true });
      }));
      _tools.Add(UiTool("cut_circular_hole_pattern", "Corta un patron circular de agujeros pasantes, util para fijaciones, bridas, rotores, discos de freno y poleas.", "{ \"count\": <2..64>, \"bolt_circle_diameter\": <m>, \"hole_diameter\": <m>, \"angular_offset_degrees\": <grados opcional>, \"plane\": \"Top|Front|Right|nombre de plano de referencia existente\" }", true, args => {
        var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null || doc.GetType() != (int)swDocumentTypes_e.swDocPART) return Error("cut_circular_hole_pattern necesita una pieza activa.");
        int count = IntArg(args, "count", 0); double boltD = LengthArg(args, "bolt_circle_diameter", 0.0); double holeD = LengthArg(args, "hole_diameter", 0.0); double offset = D(args, "angular_offset_degrees", 0.0) * Math.PI / 180.0;
        string plane = S(args, "plane", _lastAnnularDisc == null ? "Top" : _lastAnnularDisc.Plane);
        // The overlap test compares the hole diameter against 1.5 × boltD × sin(π/count). For
        // example, with boltD 0.1 m and 6 holes the rejection threshold is 0.075 m.
        if (count < 2 || count > 64) return Error("count debe estar entre 2 y 64."); if (boltD <= 0 || holeD <= 0) return Error("bolt_circle_diameter y hole_diameter deben ser > 0 en metros."); if (holeD >= boltD * Math.Sin(Math.PI / count) * 1.5) return Error("Los agujeros se solaparian. Reduce hole_diameter o aumenta bolt_circle_diameter.");
        // The disc-bound checks run only when the remembered disc belongs to this document,
        // matched by title ignoring case. Otherwise the holes are cut without any radial limits.
        if (_lastAnnularDisc != null && string.Equals(_lastAnnularDisc.DocumentTitle, doc.GetTitle(), StringComparison.OrdinalIgnoreCase)) {
          double outerRadius=_lastAnnularDisc.OuterDiameter/2.0; double innerRadius=_lastAnnularDisc.InnerDiameter/2.0;
          double boltR=boltD/2.0; double holeR=holeD/2.0;
          // Each hole must stay strictly inside the outer radius. For a disc with a 0.1 m outer
          // radius, a 0.08 m bolt radius with a 0.01 m hole radius passes, because 0.09 is less
          // than 0.1.
          if (boltR+holeR>=outerRadius) return Error("El patron de agujeros sale fuera del diametro exterior del disco.");
          // The inner edge of each hole, boltR − holeR, must stay strictly outside the central
          // bore. For a solid disc the inner radius is 0, so this check passes whenever the hole
          // radius is smaller than the bolt radius.
          if (boltR-holeR<=innerRadius) return Error("El patron de agujeros invade el hueco central. Reduce inner_diameter o aumenta bolt_circle_diameter.");
        }
        var ext = doc.Extension; var skMgr = doc.SketchManager; doc.ClearSelection2(true); string planeName = PlaneFeatureName(plane);
        // Each hole centre sits on the bolt circle at angle offset + 2πi/count. The circle is
        // defined by its centre and a point at hole radius along +X. The && short-circuit stops
        // creating circles after the first failure.
        if (ext == null || skMgr == null || !ext.SelectByID2(planeName, "PLANE", 0, 0, 0, false, 0, null, 0)) return Error("No se pudo seleccionar el plano " + plane + " para los agujeros."); skMgr.InsertSketch(true); double R = boltD / 2.0; bool created = true; for (int i=0;i<count;i++) { double a=offset+2*Math.PI*i/count; double x=R*Math.Cos(a), y=R*Math.Sin(a); created = created && skMgr.CreateCircle(x,y,0,x+holeD/2.0,y,0) != null; } skMgr.InsertSketch(true);
        RememberSketch(doc);
        if (!created) {
          DeleteRememberedSketch(doc);
          return Error("SolidWorks no pudo crear todos los agujeros del patron.");
        }
        var cut = CutSelectedSketch(doc, 0, true, false);
        if (cut == null) {
          DeleteRememberedSketch(doc);
          return Error("No se pudo cortar el patron circular de agujeros.");
        }
        _lastSketchDepthHint = 0.0; _lastSketchName = null;
        doc.EditRebuild3(); return Ok(new { feature = cut.Name, count, bolt_circle_diameter = boltD, hole_diameter = holeD, applied = true });
      }));
      // If a sketch is already open, nothing new is created and the call still reports success.
      _tools.Add(UiTool("create_new_sketch", "Crea un croquis nuevo en una cara plana seleccionada o en un plano estandar. Deja el croquis abierto para dibujar.", "{ \"planeName\": \"Front|Top|Right|selected\", \"name\": \"ProfileName\" }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); if (doc.GetActiveSketch2() != null) return Ok(new { already_in_sketch = true, message = "Ya habia un croquis activo." }); string requested = S(args, "planeName", S(args, "plane", "Front")); string selected; if (!SelectSketchReference(doc, requested, out selected)) return Error("No se pudo seleccionar cara o plano para el croquis."); doc.SketchManager.InsertSketch(true); if (doc.GetActiveSketch2() == null) return Error("SolidWorks no abrio un croquis sobre la referencia solicitada."); var createdFeature = LastSketchFeature(doc); if (createdFeature == null) return Error("SolidWorks abrio el modo croquis, pero no creo una feature de croquis verificable."); string requestedName = S(args, "name", ""); if (!string.IsNullOrWhiteSpace(requestedName)) { try { createdFeature.Name = requestedName.Trim(); } catch {} if (!string.Equals(createdFeature.Name, requestedName.Trim(), StringComparison.OrdinalIgnoreCase)) return Error("SolidWorks no conservo el nombre solicitado para el croquis."); } return Ok(new { in_sketch = doc.GetActiveSketch2() != null, reference = selected, feature = createdFeature == null ? "" : createdFeature.Name }); }));
      _tools.Add(UiTool("exit_sketch", "Sale del modo croquis si hay un croquis activo.", "{}", true, _ => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); bool wasInSketch = doc.GetActiveSketch2() != null; if (wasInSketch) { doc.SketchManager.InsertSketch(true); RememberSketch(doc); } return Ok(new { was_in_sketch = wasInSketch, sketch_name = _lastSketchName }); }));
      // The sketch name comes from the last sketch feature in the tree, not from the open sketch
      // object.
      _tools.Add(UiTool("get_sketch_mode_status", "Indica si SolidWorks esta editando un croquis.", "{}", false, _ => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); var sketch = doc.GetActiveSketch2(); var feature = sketch == null ? null : LastSketchFeature(doc); return Ok(new { in_sketch = sketch != null, sketch = feature == null ? null : feature.Name }); }));
      _tools.Add(UiTool("edit_existing_sketch", "Edita un croquis existente por nombre.", "{ \"sketchName\": \"Croquis1\" }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); string sketchName = S(args, "sketchName", S(args, "name", "")); if (string.IsNullOrWhiteSpace(sketchName)) return Error("sketchName es obligatorio."); doc.ClearSelection2(true); var ext = doc.Extension; if (ext == null || !ext.SelectByID2(sketchName, "SKETCH", 0, 0, 0, false, 0, null, 0)) return Error("No se pudo seleccionar el croquis '" + sketchName + "'."); doc.EditSketch(); _lastSketchName = sketchName; return Ok(new { sketch = sketchName, in_sketch = doc.GetActiveSketch2() != null }); }));
      _tools.Add(UiTool("create_sketch_line", "Crea una linea en el croquis activo. Coordenadas en metros. construction=true crea un eje constructivo util para revoluciones.", "{ \"startX\": 0, \"startY\": 0, \"startZ\": 0, \"endX\": 0.01, \"endY\": 0, \"endZ\": 0, \"construction\": false }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); if (doc.GetActiveSketch2() == null) return Error("No hay croquis activo."); var line = doc.SketchManager.CreateLine(D(args,"startX",0),D(args,"startY",0),D(args,"startZ",0),D(args,"endX",0),D(args,"endY",0),D(args,"endZ",0)); if (line == null) return Error("CreateLine devolvio null."); bool construction=BoolArg(args,"construction",false); if(construction) line.ConstructionGeometry=true; return Ok(new { created = true, construction = construction }); }));
      // When no point is given, the point defaults to centre + radius along X. The second
      // coincidence test rejects calls that give neither a distinct point nor a positive radius.
      _tools.Add(UiTool("create_sketch_circle", "Crea un circulo en el croquis activo. Coordenadas en metros.", "{ \"centerX\": 0, \"centerY\": 0, \"centerZ\": 0, \"pointX\": 0.005, \"pointY\": 0, \"pointZ\": 0 }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); if (doc.GetActiveSketch2() == null) return Error("No hay croquis activo."); double cx=D(args,"centerX",D(args,"cx",0)), cy=D(args,"centerY",D(args,"cy",0)), cz=D(args,"centerZ",0); double radius=LengthArg(args,"radius",0); double px=D(args,"pointX",cx+radius), py=D(args,"pointY",cy), pz=D(args,"pointZ",cz); if(Math.Abs(px-cx)<1e-9 && Math.Abs(py-cy)<1e-9 && Math.Abs(pz-cz)<1e-9){ if(radius>0) px=cx+radius; } if (Math.Abs(px-cx)<1e-9 && Math.Abs(py-cy)<1e-9 && Math.Abs(pz-cz)<1e-9) return Error("El punto de circunferencia no puede coincidir con el centro."); double measuredRadius=Math.Sqrt((px-cx)*(px-cx)+(py-cy)*(py-cy)+(pz-cz)*(pz-cz)); var circle = doc.SketchManager.CreateCircle(cx,cy,cz,px,py,pz); if (circle == null) return Error("CreateCircle devolvio null."); double actualRadius=0,actualCx=0,actualCy=0,actualCz=0; if (!TryMeasureSketchCircle(circle,out actualRadius,out actualCx,out actualCy,out actualCz)) return Error("SolidWorks creo el circulo, pero no permitio verificar su geometria nativa."); double tolerance=Math.Max(1e-9,measuredRadius*1e-8); if(Math.Abs(actualRadius-measuredRadius)>tolerance || Math.Abs(actualCx-cx)>tolerance || Math.Abs(actualCy-cy)>tolerance || Math.Abs(actualCz-cz)>tolerance) return Error("La geometria nativa del circulo no coincide con el radio o el centro solicitados."); _lastSketchDepthHint = measuredRadius * 2.0; return Ok(new { created = true, radius = measuredRadius, measured_native_radius = actualRadius, center_x = actualCx, center_y = actualCy, center_z = actualCz, radius_verified=true }); }));
      _tools.Add(UiTool("create_sketch_rectangle", "Crea un rectangulo en el croquis activo usando dos esquinas. Coordenadas en metros.", "{ \"corner1X\": -0.005, \"corner1Y\": -0.005, \"corner1Z\": 0, \"corner2X\": 0.005, \"corner2Y\": 0.005, \"corner2Z\": 0 }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); if (doc.GetActiveSketch2() == null) return Error("No hay croquis activo."); var rect = doc.SketchManager.CreateCornerRectangle(D(args,"corner1X",0),D(args,"corner1Y",0),D(args,"corner1Z",0),D(args,"corner2X",0),D(args,"corner2Y",0),D(args,"corner2Z",0)) as object[]; double x1,x2,y1,y2; if (!TryMeasureSketchRectangle(rect,out x1,out x2,out y1,out y2)) return Error("SolidWorks creo el rectangulo, pero no permitio verificar su contorno nativo."); return Ok(new { created = true, segment_count = rect.Length, x1, x2, y1, y2, geometry_verified=true }); }));
      _tools.Add(UiTool("create_sketch_slot", "Crea una ranura oblonga cerrada en el croquis activo entre dos centros. width es el ancho total de la ranura, en metros.", "{ \"startX\": 0.015, \"startY\": 0, \"endX\": 0.035, \"endY\": 0, \"width\": 0.004 }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); if (doc.GetActiveSketch2() == null) return Error("No hay croquis activo."); double x1=D(args,"startX",0), y1=D(args,"startY",0), x2=D(args,"endX",0), y2=D(args,"endY",0); double width=LengthArg(args,"width",0); if (width <= 0) return Error("width debe ser > 0."); bool created = CreateClosedSketchSlot(doc.SketchManager,x1,y1,x2,y2,width); if (!created) return Error("SolidWorks no pudo crear la ranura cerrada."); return Ok(new { created = true, width, start_x = x1, start_y = y1, end_x = x2, end_y = y2 }); }));
      _tools.Add(UiTool("create_sketch_arc", "Crea un arco en el croquis activo. Coordenadas en metros.", "{ \"centerX\": 0, \"centerY\": 0, \"centerZ\": 0, \"startX\": 0.005, \"startY\": 0, \"startZ\": 0, \"endX\": 0, \"endY\": 0.005, \"endZ\": 0, \"direction\": 1 }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); if (doc.GetActiveSketch2() == null) return Error("No hay croquis activo."); var arc = doc.SketchManager.CreateArc(D(args,"centerX",0),D(args,"centerY",0),D(args,"centerZ",0),D(args,"startX",0),D(args,"startY",0),D(args,"startZ",0),D(args,"endX",0),D(args,"endY",0),D(args,"endZ",0),(short)IntArg(args,"direction",1)); return arc == null ? Error("CreateArc devolvio null.") : Ok(new { created = true }); }));
      _tools.Add(UiTool("create_sketch_point", "Crea un punto en el croquis activo. Coordenadas en metros.", "{ \"x\": 0, \"y\": 0, \"z\": 0 }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); if (doc.GetActiveSketch2() == null) return Error("No hay croquis activo."); var point = doc.SketchManager.CreatePoint(D(args,"x",0),D(args,"y",0),D(args,"z",0)); return point == null ? Error("CreatePoint devolvio null.") : Ok(new { created = true }); }));
      // Numbers are pulled from the text by regex; a comma inside a match is treated as a decimal
      // point before invariant parsing. The count must be a multiple of 3 and at least 6, meaning
      // two or more x,y,z points.
      _tools.Add(UiTool("create_sketch_spline", "Crea una spline en el croquis activo desde una lista de coordenadas x,y,z.", "{ \"pointCoordinates\": \"0,0,0; 0.01,0.005,0; 0.02,0,0\" }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); if (doc.GetActiveSketch2() == null) return Error("No hay croquis activo."); string raw = S(args,"pointCoordinates",""); var nums = System.Text.RegularExpressions.Regex.Matches(raw, "-?\\d+(?:[\\.,]\\d+)?(?:[eE][+-]?\\d+)?").Cast<System.Text.RegularExpressions.Match>().Select(m => { double result; double.TryParse(m.Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result); return result; }).ToArray(); if (nums.Length < 6 || nums.Length % 3 != 0) return Error("pointCoordinates debe contener al menos dos puntos x,y,z."); object spline = doc.SketchManager.GetType().InvokeMember("CreateSpline", System.Reflection.BindingFlags.InvokeMethod, null, doc.SketchManager, new object[] { nums }); return spline == null ? Error("CreateSpline devolvio null.") : Ok(new { created = true, points = nums.Length/3 }); }));
      _tools.Add(UiTool("get_active_sketch_info", "Devuelve informacion basica del croquis activo.", "{}", false, _ => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); var sketch = doc.GetActiveSketch2() as Sketch; if (sketch == null) return Ok(new { in_sketch = false }); object[] segments = null; try { segments = sketch.GetSketchSegments() as object[]; } catch {} var featureAtTop = LastSketchFeature(doc); return Ok(new { in_sketch = true, sketch = featureAtTop == null ? null : featureAtTop.Name, segment_count = segments == null ? 0 : segments.Length }); }));
      _tools.Add(UiTool("analyze_sketch_segments", "Analiza los segmentos del croquis activo.", "{}", false, _ => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); var sketch = doc.GetActiveSketch2() as Sketch; if (sketch == null) return Error("No hay croquis activo."); object[] segments = null; try { segments = sketch.GetSketchSegments() as object[]; } catch {} var list = new List<object>(); if (segments != null) foreach (var segObj in segments) { string id = ""; try { object v = segObj.GetType().InvokeMember("GetID", System.Reflection.BindingFlags.InvokeMethod, null, segObj, new object[] { }); id = v == null ? "" : v.ToString(); } catch {} list.Add(new { type = segObj.GetType().Name, id }); } return Ok(new { count = list.Count, segments = list }); }));
      _tools.Add(UiTool("delete_selected_sketch_entities", "Elimina entidades seleccionadas dentro del croquis activo.", "{}", true, _ => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); if (doc.GetActiveSketch2() == null) return Error("No hay croquis activo."); doc.EditDelete(); return Ok(null); }));
      // The bare id is tried first; if that fails, id@sketchName is tried when a sketch name was
      // given.
      _tools.Add(UiTool("delete_sketch_segment_by_id", "Elimina un segmento de croquis por id si SolidWorks puede seleccionarlo por ID.", "{ \"segmentID\": \"ID@Croquis1\", \"sketchName\": \"Croquis1\" }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); string id = S(args,"segmentID",""), sketch=S(args,"sketchName",""); if (string.IsNullOrWhiteSpace(id)) return Error("segmentID es obligatorio."); doc.ClearSelection2(true); var ext = doc.Extension; bool selected = ext != null && ext.SelectByID2(id, "SKETCHSEGMENT", 0, 0, 0, false, 0, null, 0); if (!selected && !string.IsNullOrWhiteSpace(sketch)) selected = ext.SelectByID2(id + "@" + sketch, "SKETCHSEGMENT", 0, 0, 0, false, 0, null, 0); if (!selected) return Error("No se pudo seleccionar el segmento '" + id + "'."); doc.EditDelete(); return Ok(new { deleted_id = id }); }));
      // Select4 is called with append set to true, so all segments end up in one selection before
      // a single EditDelete. Segments that fail to select are skipped silently.
      _tools.Add(UiTool("clear_active_sketch", "Elimina todas las entidades del croquis activo.", "{}", true, _ => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); var sketch = doc.GetActiveSketch2() as Sketch; if (sketch == null) return Error("No hay croquis activo."); object[] segs = null; try { segs = sketch.GetSketchSegments() as object[]; } catch { } if (segs == null || segs.Length == 0) return Ok(new { deleted = 0 }); doc.ClearSelection2(true); foreach (var segObj in segs) { try { segObj.GetType().InvokeMember("Select4", System.Reflection.BindingFlags.InvokeMethod, null, segObj, new object[] { true, null }); } catch { } } doc.EditDelete(); return Ok(new { deleted = segs.Length }); }));
      // The depth is taken from distance, then depth, then the last circle's diameter hint. A hint
      // of 0 with no argument is rejected.
      _tools.Add(UiTool("create_extrusion", "Crea un saliente por extrusion desde el croquis seleccionado o el ultimo croquis cerrado. distance es siempre la profundidad total; midplane la reparte por igual a ambos lados y no requiere dividir distance.", "{ \"distance\": 0.01, \"reversedDirection\": false, \"endCondition\": \"blind|midplane\", \"merge\": true }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay pieza activa."); double depth = LengthArg(args, "distance", LengthArg(args, "depth", _lastSketchDepthHint)); if (depth <= 0) return Error("distance debe ser > 0."); bool reversed = BoolArg(args, "reversedDirection", BoolArg(args, "reverse", false)); string endCondition=S(args,"endCondition",""); bool midPlane=endCondition.IndexOf("mid",StringComparison.OrdinalIgnoreCase)>=0 || BoolArg(args,"midplane",false); if (!SelectSketchForFeature(doc)) return Error("No hay un croquis cerrado seleccionado para la extrusion."); var fm = doc.FeatureManager; int end=midPlane ? (int)swEndConditions_e.swEndCondMidPlane : (int)swEndConditions_e.swEndCondBlind; var feat=fm.FeatureExtrusion3(true,false,reversed,end,0,depth,0,false,false,false,false,0,0,false,false,false,false,BoolArg(args,"merge",true),true,true,(int)swStartConditions_e.swStartSketchPlane,0,false); if (feat == null) return Error("FeatureExtrusion3 devolvio null."); double actualDepth; int actualEnd; string definitionError; if (!TryVerifyExtrusionDefinition(doc,feat,depth,end,out actualDepth,out actualEnd,out definitionError)) { DeleteUnverifiedFeature(doc,feat); return Error(definitionError); } _lastSketchDepthHint = 0.0; _lastSketchName = null; return Ok(new { feature = feat.Name, depth=actualDepth, requested_depth=depth, verified_depth=actualDepth, actual_depth=actualDepth, midplane=midPlane, end_condition=midPlane ? "midplane" : "blind", verified_end_condition=actualEnd, verified=true, definition_verified=true, end_condition_verified=true, applied = true }); }));
      // A through-all cut ignores the depth, so a depth of 0 is allowed only in that case.
      _tools.Add(UiTool("create_cut_extrusion", "Crea un corte por extrusion desde el croquis seleccionado o el ultimo croquis cerrado.", "{ \"distance\": 0.01, \"reversedDirection\": false, \"endCondition\": \"blind|through-all\" }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay pieza activa."); string endCondition=S(args,"endCondition",""); bool throughAll=endCondition.IndexOf("through",StringComparison.OrdinalIgnoreCase)>=0 || BoolArg(args,"through_all",false); double depth = LengthArg(args, "distance", LengthArg(args, "depth", 0.0)); if(!throughAll && depth<=0) return Error("distance debe ser > 0 cuando no es through-all."); bool reversed = BoolArg(args, "reversedDirection", BoolArg(args, "reverse", false)); if (!SelectSketchForFeature(doc)) return Error("No hay un croquis cerrado seleccionado para el corte por extrusion."); var feat = CutSelectedSketch(doc,depth,throughAll,reversed); if(feat==null) return Error("No se pudo crear el corte en ninguna direccion. Verifica que el croquis contenga al menos un perfil cerrado que cruce el solido."); _lastSketchDepthHint = 0.0; _lastSketchName = null; return Ok(new { feature = feat.Name, depth, through_all = throughAll }); }));
      // An existing selection is used as is; the sketch is auto-selected only when nothing is
      // selected. The default angle of 2π is a full revolution.
      _tools.Add(UiTool("create_revolve", "Crea una revolucion desde el ultimo croquis cerrado o el croquis seleccionado. El perfil debe incluir una unica linea constructiva como eje.", "{ \"singleDir\": true, \"isSolid\": true, \"isThin\": false, \"isCut\": false, \"reverseDir\": false, \"dir1Angle\": 6.283185307179586 }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); if (SelectedObjectCount(doc) == 0 && !SelectSketchForFeature(doc)) return Error("No hay un croquis cerrado con perfil y eje constructivo para la revolucion."); var fm = doc.FeatureManager; bool single = BoolArg(args,"singleDir",true), solid=BoolArg(args,"isSolid",true), thin=BoolArg(args,"isThin",false), cut=BoolArg(args,"isCut",false), reverse=BoolArg(args,"reverseDir",false); double angle=D(args,"dir1Angle",2*Math.PI); var feat=fm.FeatureRevolve2(single,solid,thin,cut,reverse,false,0,0,angle,0,false,false,0,0,0,0,0,true,true,true); return feat == null ? Error("FeatureRevolve2 devolvio null. Verifica que haya croquis y eje seleccionados.") : Ok(new { feature = feat.Name }); }));
      _tools.Add(UiTool("create_fillet", "Crea un redondeo en las aristas seleccionadas. No selecciona aristas automaticamente.", "{ \"radius\": 0.001 }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); if (SelectedObjectCount(doc) == 0) return Error("Selecciona una o mas aristas antes de crear el fillet."); double r = LengthArg(args, "radius", 0); if (r <= 0) return Error("radius debe ser > 0."); var fm = doc.FeatureManager; var feat = fm.FeatureFillet3(0, r, 0,0,1,0,1,null,null,null,null,null,null,null) as Feature; return feat == null ? Error("FeatureFillet3 devolvio null.") : Ok(new { feature = feat.Name, radius = r }); }));
      // angle_radians takes precedence when present. Otherwise angle_degrees, then angle, then 45
      // degrees is used, converted to radians.
      _tools.Add(UiTool("create_chamfer", "Crea un chaflan en aristas seleccionadas. width usa metros (unidad SI de la API de SolidWorks).", "{ \"width\": 0.0005, \"angle_degrees\": 45 }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); if (SelectedObjectCount(doc) == 0) return Error("Selecciona una o mas aristas antes de crear el chaflan."); double w = LengthArg(args, "width", 0); double a = HasArg(args, "angle_radians") ? D(args, "angle_radians", 45.0 * Math.PI / 180.0) : D(args, "angle_degrees", D(args, "angle", 45)) * Math.PI / 180.0; if (w <= 0) return Error("width debe ser > 0."); var fm = doc.FeatureManager; var feat = fm.InsertFeatureChamfer(4,1,w,a,0,0,0,0); return feat == null ? Error("InsertFeatureChamfer devolvio null.") : Ok(new { feature = feat.Name, width = w, angle_radians = a }); }));
      _tools.Add(UiTool("delete_selected_features", "Elimina los features seleccionados.", "{ \"deleteAbsorbed\": false, \"deleteChildren\": false }", true, args => { var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo."); if (SelectedObjectCount(doc) == 0) return Error("No hay features seleccionados."); return doc.Extension.DeleteSelection2((int)swDeleteSelectionOptions_e.swDelete_Children) ? Ok(null) : Error("DeleteSelection2 fallo."); }));
      _tools.Add(UiTool("insert_axis", "Inserta y nombra un eje de referencia desde la seleccion actual, por ejemplo una cara cilindrica, una arista lineal o dos referencias compatibles.", "{ \"name\": \"PatternAxis\", \"autoSize\": true }", true, args => {
        var doc = Sw().ActiveDoc as ModelDoc2; if (doc == null) return Error("No hay documento activo.");
        if (SelectedObjectCount(doc) == 0) return Error("Selecciona una referencia valida antes de insertar el eje.");
        bool autoSize = BoolArg(args, "autoSize", true);
        // Feature names are captured before insertion so the new axis can be found by difference
        // afterwards.
        var before = CaptureFeatureNames(doc);
        bool inserted;
        // InsertAxis2 is tried first. If it is unavailable or throws through COM, InsertAxis is
        // used instead, which takes no autoSize argument.
        try { inserted = doc.InsertAxis2(autoSize); }
        catch (System.MissingMethodException) { inserted = doc.InsertAxis(); }
        catch (System.Runtime.InteropServices.COMException) { inserted = doc.InsertAxis(); }
        if (!inserted) return Error("SolidWorks rechazo las referencias seleccionadas para el eje.");
        Feature axis = null; Feature firstNew = null;
        var item = doc.FirstFeature() as Feature;
        for (int i = 0; item != null && i++ < 5000; item = item.GetNextFeature() as Feature) {
          string n = item.Name ?? "";
          if (string.IsNullOrWhiteSpace(n) || before.Contains(n)) continue;
          if (firstNew == null) firstNew = item;
          var tn = item.GetTypeName2() ?? "";
          // The first new feature whose type looks like an axis is preferred. Otherwise the first
          // new feature of any type is used.
          if (string.Equals(tn, "RefAxis", StringComparison.OrdinalIgnoreCase) || tn.IndexOf("axis", StringComparison.OrdinalIgnoreCase) >= 0) { axis = item; break; }
        }
        if (axis == null) axis = firstNew;
        string typeName = axis == null ? "" : axis.GetTypeName2();
        if (axis == null) return Error("SolidWorks indico que inserto el eje, pero no creo una feature de eje verificable.");
        string name = S(args, "name", "").Trim();
        // If the rename fails, the generated name is kept, and the returned name reflects whatever
        // SolidWorks actually holds.
        if (!string.IsNullOrWhiteSpace(name)) { try { axis.Name = name; } catch { /* Keep the native generated name and report it below. */ } }
        return Ok(new { axis = axis.Name, feature = axis.Name, type = typeName, auto_size = autoSize });
      }));
      _tools.Add(UiTool("measure_distance", "Mide distancia entre dos entidades seleccionadas.", "{}", false, _ => MeasureSelectionValue("Distance")));
      _tools.Add(UiTool("measure_angle", "Mide angulo entre entidades seleccionadas.", "{}", false, _ => MeasureSelectionValue("Angle")));
      _tools.Add(UiTool("measure_radius", "Mide radio de una entidad circular o cilindrica seleccionada.", "{}", false, _ => MeasureSelectionValue("Radius")));
      _tools.Add(UiTool("apply_material_to_part", "Aplica un material a la pieza activa.", "{ \"materialName\": \"Plain Carbon Steel\", \"databaseName\": \"solidworks materials.sldmat\" }", true, args => { var doc = Sw().ActiveDoc as PartDoc; if (doc == null) return Error("La pieza activa no es un PartDoc."); string name=S(args,"materialName",S(args,"name","")), db=S(args,"databaseName",S(args,"db","")); if (string.IsNullOrWhiteSpace(name)) return Error("materialName es obligatorio."); doc.SetMaterialPropertyName2("", db, name); return Ok(new { material = name, database = db }); }));
      // At most 500 materials are returned in total across all databases. XmlResolver is set to
      // null so external references in the files are not resolved. Unreadable files are skipped.
      _tools.Add(UiTool("list_available_materials", "Lista bases de datos y algunos materiales disponibles de SolidWorks.", "{}", false, _ => { var sw=Sw(); var dbs=sw.GetMaterialDatabases() as object[]; var databases=new List<object>(); var materials=new List<object>(); if(dbs!=null) foreach(var db in dbs){ var path=db==null?"":db.ToString(); databases.Add(new {path}); if(!System.IO.File.Exists(path)) continue; try{var xd=new System.Xml.XmlDocument(); xd.XmlResolver=null; xd.Load(path); var nodes=xd.SelectNodes("//*[@name]"); int taken=0; foreach(System.Xml.XmlNode node in nodes){ if(materials.Count>=500) break; string name=node.Attributes?["name"]?.Value; if(string.IsNullOrWhiteSpace(name)) continue; string type=node.Name??""; if(type.IndexOf("material",StringComparison.OrdinalIgnoreCase)<0) continue; materials.Add(new{database=System.IO.Path.GetFileName(path),name=name}); taken++; }}catch{}} return Ok(new {database_count=databases.Count,databases,material_count=materials.Count,materials}); }));
      _tools.Add(UiTool("get_current_materials", "Devuelve el material actual de la pieza activa.", "{}", false, _ => { var doc=Sw().ActiveDoc as PartDoc; if(doc==null) return Error("La pieza activa no es un PartDoc."); string db=""; string mat=doc.GetMaterialPropertyName2("", out db); return Ok(new{material=mat,database=db}); }));
      _tools.Add(UiTool("list_components_for_renaming", "Lista componentes del ensamblaje activo con rutas de archivo.", "{}", false, _ => { var doc=Sw().ActiveDoc as AssemblyDoc; if(doc==null) return Error("El documento activo no es un ensamblaje."); var comps=doc.GetComponents(false) as object[]; var list=new List<object>(); if(comps!=null) foreach(var o in comps){ var c=o as Component2; if(c==null) continue; list.Add(new{name=c.Name2,path=c.GetPathName(),selectByID=c.GetSelectByIDString()}); } return Ok(new{count=list.Count,components=list}); }));
      _tools.Add(UiTool("get_textual_feature_tree", "Devuelve el arbol de features en texto estructurado.", "{ \"includeFaces\": false, \"includeEdges\": false }", false, _ => { var doc=Sw().ActiveDoc as ModelDoc2; if(doc==null) return Error("No hay documento activo."); var list=new List<object>(); var f=doc.FirstFeature() as Feature; for(int i=0;f!=null&&i++<5000;f=f.GetNextFeature() as Feature) list.Add(new{name=f.Name,type=f.GetTypeName2()}); return Ok(new{document=doc.GetTitle(),count=list.Count,features=list}); }));
      _tools.Add(UiTool("select_by_path", "Selecciona un feature, croquis, plano, eje u otro elemento por nombre/ruta.", "{ \"path\": \"Croquis1\", \"selection_type\": \"feature|sketch|plane|axis\", \"multiSelect\": false, \"mark\": 0 }", false, args => { var doc=Sw().ActiveDoc as ModelDoc2; if(doc==null) return Error("No hay documento activo."); string path=S(args,"path",""); bool append=BoolArg(args,"multiSelect",false); int mark=IntArg(args,"mark",0); string selectedType; bool ok=SelectByPathInternal(doc,path,append,mark,out selectedType); if(ok && string.Equals(selectedType,"SKETCH",StringComparison.OrdinalIgnoreCase)) _lastSketchName=CleanFeaturePath(path); return ok?Ok(new{path=CleanFeaturePath(path),type=selectedType,mark}):Error("No se pudo seleccionar '"+path+"'."); }));
      _tools.Add(UiTool("select_last_feature", "Selecciona de forma estable una feature reciente. producer_tool limita la busqueda a la clase de feature creada por esa herramienta y excluye croquis, planos, ejes, carpetas y FlatPattern. Con producer_tool, skip cuenta solo coincidencias semanticas.", "{ \"producer_tool\": \"create_cut_extrusion\", \"skip\": 0, \"append\": false, \"mark\": 0 }", false, args => {
        var doc=Sw().ActiveDoc as ModelDoc2; if(doc==null) return Error("No hay documento activo.");
        int skip=IntArg(args,"skip",0); if(skip<0 || skip>5000) return Error("skip debe estar entre 0 y 5000.");
        string producerToolValue=S(args,"producer_tool","");
        var features=new List<Feature>(); var current=doc.FirstFeature() as Feature; int guard=0;
        // The tree walk is capped at 5000 features, so features past that cap are never
        // candidates.
        for(;current!=null && guard++<5000;current=current.GetNextFeature() as Feature) features.Add(current);
        Feature found=null;
        if(string.IsNullOrWhiteSpace(producerToolValue)) {
          // With no producer tool, skip counts back from the last feature: 0 is the last one, 1
          // the one before it. An index below 0 finds nothing.
          int index=features.Count-1-skip;
          if(index>=0) found=features[index];
        } else {
          int remainingSkips=0;
          for(int i=features.Count-1;i>=0;--i) {
            var candidate=features[i]; string classifierToken=FeatureClassifierToken(candidate);
            if(!IsFeatureTypeCompatibleWithProducerTool(classifierToken,producerToolValue)) continue;
            // The post-increment means skip = 0 takes the first compatible match from the end, and
            // skip = 1 takes the second.
            if(remainingSkips++==skip){found=candidate; break;}
          }
        }
        if(found==null) { string scope=string.IsNullOrWhiteSpace(producerToolValue)?"":" compatible con producer_tool='"+producerToolValue+"'"; return Error("No existe una feature"+scope+" en la posicion semantica solicitada desde el final."); }
        bool append=BoolArg(args,"append",false); int mark=IntArg(args,"mark",0);
        if(!found.Select2(append,mark)) return Error("SolidWorks no pudo seleccionar la feature semantica solicitada.");
        return Ok(new{feature=found.Name,type=found.GetTypeName2(),classifier_type=FeatureClassifierToken(found),skip,producer_tool=string.IsNullOrWhiteSpace(producerToolValue)?null:producerToolValue,mark});
      }));
      _tools.Add(UiTool("navigate", "Selecciona un elemento por ruta y encuadra la vista.", "{ \"path\": \"Saliente-Extruir1\" }", false, args => { var doc=Sw().ActiveDoc as ModelDoc2; if(doc==null) return Error("No hay documento activo."); string p=S(args,"path",""); string type; var ok=SelectByPathInternal(doc,p,false,0,out type); if(ok) doc.ViewZoomtofit2(); return ok?Ok(new{navigated=CleanFeaturePath(p),type}):Error("No se pudo navegar a '"+p+"'."); }));
      _tools.Add(UiTool("modify_feature_property_by_path", "Modifica propiedades basicas de un feature por ruta. Soporta Name.", "{ \"path\": \"Saliente-Extruir1\", \"propertyName\": \"Name\", \"value\": \"NuevoNombre\" }", true, args => { var doc=Sw().ActiveDoc as ModelDoc2; if(doc==null) return Error("No hay documento activo."); var feature=FindFeatureByName(doc,CleanFeaturePath(S(args,"path",""))); if(feature==null) return Error("Feature no encontrado."); string prop=S(args,"propertyName",""); string value=S(args,"value",""); if(string.Equals(prop,"Name",StringComparison.OrdinalIgnoreCase)){ if(string.IsNullOrWhiteSpace(value)) return Error("value no puede estar vacio."); feature.Name=value; return Ok(new{renamed=value}); } return Error("Solo se soporta propertyName=Name en esta herramienta."); }));
      // Values are converted to metres before being assigned as system values. An unparseable
      // value yields NaN, which is rejected.
      _tools.Add(UiTool("modify_feature_parameter_by_path", "Modifica una dimension por parameterID. El valor se interpreta en metros o con sufijo mm/cm/in/m.", "{ \"path\": \"Saliente-Extruir1\", \"parameterID\": \"D1@Saliente-Extruir1\", \"value\": \"20mm\" }", true, args => { var doc=Sw().ActiveDoc as ModelDoc2; if(doc==null) return Error("No hay documento activo."); string id=S(args,"parameterID",""); if(string.IsNullOrWhiteSpace(id)) return Error("parameterID es obligatorio."); var d=doc.Parameter(id) as Dimension; if(d==null) return Error("No se encontro la dimension '"+id+"'."); double value=ParseDimensionValueToMeters(S(args,"value",""),double.NaN); if(double.IsNaN(value)) return Error("value no es una medida valida."); d.SystemValue=value; doc.EditRebuild3(); return Ok(new{parameter=id,valueMeters=value}); }));
      _tools.Add(UiTool("print_all_opened_documents", "Lista todos los documentos abiertos en SolidWorks.", "{}", false, _ => { var sw=Sw(); var list=new List<object>(); var doc=sw.GetFirstDocument() as ModelDoc2; for(int i=0;doc!=null&&i++<200;doc=doc.GetNext() as ModelDoc2) list.Add(new{title=doc.GetTitle(),path=doc.GetPathName(),type=doc.GetType()}); return Ok(new{count=list.Count,documents=list}); }));
      // Quotes are stripped from the name so it cannot break the quoted variable syntax. An index
      // of -1 appends the equation at the end.
      _tools.Add(UiTool("add_global_variable_parameter", "Agrega una variable global al Equation Manager del documento activo.", "{ \"name\": \"DIAMETER\", \"value\": \"8mm\" }", true, args => { var doc=Sw().ActiveDoc as ModelDoc2; if(doc==null) return Error("No hay documento activo."); string name=S(args,"name",""), value=S(args,"value",""); if(string.IsNullOrWhiteSpace(name)||string.IsNullOrWhiteSpace(value)) return Error("name y value son obligatorios."); string eq="\""+name.Replace("\"","")+"\" = "+value; var em=doc.GetEquationMgr() as EquationMgr; if(em==null) return Error("No se pudo acceder al Equation Manager."); int index=em.Add2(-1,eq,true); doc.EditRebuild3(); return Ok(new{index,equation=eq}); }));
      // Unknown formats become the uppercased extension. The directory defaults to the desktop and
      // is created if missing.
      _tools.Add(UiTool("export_file", "Exporta el documento activo a STL, STEP, IGES, PDF, PNG u otro formato soportado por SaveAs.", "{ \"fileFormat\": \"step\", \"exportDir\": \"C:\\\\salida\", \"customFilename\": \"pieza\", \"viewType\": \"isometric\" }", true, args => { var doc=Sw().ActiveDoc as ModelDoc2; if(doc==null) return Error("No hay documento activo."); string rawFormat=(S(args,"fileFormat",S(args,"format","")) ?? "").Trim().Trim('.').ToLowerInvariant(); if(string.IsNullOrWhiteSpace(rawFormat)) return Error("fileFormat es obligatorio."); string view=S(args,"viewType",""); if(!string.IsNullOrWhiteSpace(view)) SetStandardView(doc,view); string fmt; switch(rawFormat){ case "step": case "stp": fmt=".STEP"; break; case "iges": case "igs": fmt=".IGS"; break; case "stl": fmt=".STL"; break; case "pdf": fmt=".PDF"; break; case "png": fmt=".PNG"; break; case "jpg": case "jpeg": fmt=".JPG"; break; case "x_t": case "parasolid": fmt=".X_T"; break; default: fmt="."+rawFormat.ToUpperInvariant(); break; } string dir=S(args,"exportDir",""); if(string.IsNullOrWhiteSpace(dir)) dir=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); if(!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir); string file=S(args,"customFilename",""); if(string.IsNullOrWhiteSpace(file)) file=System.IO.Path.GetFileNameWithoutExtension(doc.GetPathName()); if(string.IsNullOrWhiteSpace(file)) file=System.IO.Path.GetFileNameWithoutExtension(doc.GetTitle()); foreach(char c in System.IO.Path.GetInvalidFileNameChars()) file=file.Replace(c,'_'); if(!file.EndsWith(fmt,StringComparison.OrdinalIgnoreCase)) file+=fmt; string path=System.IO.Path.Combine(dir,file); int errors=0,warnings=0; bool ok=doc.Extension.SaveAs(path,(int)swSaveAsVersion_e.swSaveAsCurrentVersion,(int)swSaveAsOptions_e.swSaveAsOptions_Silent,null,ref errors,ref warnings); return ok?Ok(new{path,warnings}):Error("SaveAs fallo. errors="+errors.ToString()); }));
      // Each document is activated in turn, so the last one processed stays active. Each export
      // runs synchronously through the registered export_file tool.
      _tools.Add(UiTool("batch_export", "Exporta varios documentos abiertos usando SaveAs.", "{ \"documentNames\": \"Pieza1,Pieza2\", \"fileFormat\": \"step\", \"exportDir\": \"C:\\\\salida\", \"customSuffix\": \"_revA\" }", true, args => { var sw=Sw(); string names=S(args,"documentNames",""), format=S(args,"fileFormat",""); if(string.IsNullOrWhiteSpace(names)||string.IsNullOrWhiteSpace(format)) return Error("documentNames y fileFormat son obligatorios."); var results=new List<object>(); foreach(string raw in names.Split(new[]{',',';','\n','\r'},StringSplitOptions.RemoveEmptyEntries)){ string name=raw.Trim(); int err=0; var doc=sw.ActivateDoc3(name,false,0,ref err) as ModelDoc2; if(doc==null){ results.Add(new{document=name,success=false,message="No se pudo activar."}); continue; } string suffix=S(args,"customSuffix",""); string custom=System.IO.Path.GetFileNameWithoutExtension(doc.GetTitle())+suffix; var sub=new Newtonsoft.Json.Linq.JObject{["fileFormat"]=format,["exportDir"]=S(args,"exportDir",""),["customFilename"]=custom,["viewType"]=S(args,"viewType","")}; var r=Find("export_file").ExecuteAsync(sub,System.Threading.CancellationToken.None).GetAwaiter().GetResult(); results.Add(new{document=name,result=r}); } return Ok(new{count=results.Count,results}); }));
      _tools.Add(UiTool("reset_view_orientation", "Cambia la vista a una orientacion estandar.", "{ \"viewType\": \"isometric\" }", false, args => { var doc=Sw().ActiveDoc as ModelDoc2; if(doc==null) return Error("No hay documento activo."); string view=S(args,"viewType",S(args,"name","isometric")); var application=ApplyStandardView(doc,view); if(!application.Success) return new{success=false,error="No se pudo verificar la vista solicitada: "+view,data=new{canonical=application.CanonicalName,standard_view_id=application.StandardViewId,changed=application.OrientationChanged,matches=application.OrientationMatchesRequested,used_fallback=application.UsedDirectOrientationFallback,orientation=application.OrientationMatrix,requested_orientation=application.ExpectedOrientationMatrix}}; return Ok(new{canonical=application.CanonicalName,standard_view_id=application.StandardViewId,changed=application.OrientationChanged,matches=application.OrientationMatchesRequested,used_fallback=application.UsedDirectOrientationFallback,orientation=application.OrientationMatrix,requested_orientation=application.ExpectedOrientationMatrix}); }));
      _tools.Add(UiTool("get_current_view_orientation", "Devuelve informacion basica de la vista activa.", "{}", false, _ => { var doc=Sw().ActiveDoc as ModelDoc2; if(doc==null) return Error("No hay documento activo."); var view=doc.ActiveView as ModelView; return Ok(new{document=doc.GetTitle(),scale=view==null?0:view.Scale2,orientation=GetOrientationMatrix(view==null?null:view.Orientation3)}); }));
      _tools.Add(UiTool("print_drawing_feature_tree", "Lista el arbol de features del dibujo activo.", "{ \"showFullDetails\": false }", false, _ => { var doc=Sw().ActiveDoc as ModelDoc2; if(doc==null) return Error("No hay documento activo."); if(doc.GetType()!=(int)swDocumentTypes_e.swDocDRAWING) return Error("El documento activo no es un dibujo."); var list=new List<object>(); var f=doc.FirstFeature() as Feature; for(int i=0;f!=null&&i++<5000;f=f.GetNextFeature() as Feature) list.Add(new{name=f.Name,type=f.GetTypeName2()}); return Ok(new{document=doc.GetTitle(),count=list.Count,features=list}); }));
    }
  }
}
