// Web Viewer page behaviour: shows the embedded GLB with three.js and lists the model's data and
// components from the embedded annotations. Clicking a component highlights its node.
(function () {
  'use strict';

  function text(id) { return document.getElementById(id).textContent.trim(); }

  function row(table, key, value) {
    var tr = document.createElement('tr');
    var k = document.createElement('td'); k.textContent = key;
    var v = document.createElement('td'); v.textContent = value == null ? '' : String(value);
    tr.appendChild(k); tr.appendChild(v); table.appendChild(tr);
  }

  var annotations = {};
  try { annotations = JSON.parse(text('annotations-data') || '{}'); } catch (e) { annotations = {}; }

  var model = annotations.model || {};
  var modelTable = document.getElementById('model');
  ['displayName', 'configuration', 'documentType', 'generatedAt'].forEach(function (key) {
    if (model[key] !== undefined) row(modelTable, key, model[key]);
  });

  var propsTable = document.getElementById('properties');
  var properties = annotations.properties || {};
  Object.keys(properties).forEach(function (scope) {
    var values = properties[scope] || {};
    Object.keys(values).forEach(function (name) { row(propsTable, name, values[name]); });
  });

  var container = document.getElementById('viewer');
  var status = document.getElementById('status');
  var scene = new THREE.Scene();
  scene.background = new THREE.Color(0x0e0f17);
  var camera = new THREE.PerspectiveCamera(45, 1, 0.001, 1000);
  var renderer = new THREE.WebGLRenderer({ antialias: true });
  container.appendChild(renderer.domElement);
  scene.add(new THREE.HemisphereLight(0xffffff, 0x333344, 1.0));
  var sun = new THREE.DirectionalLight(0xffffff, 0.8);
  sun.position.set(1, 2, 3);
  scene.add(sun);
  var controls = new THREE.OrbitControls(camera, renderer.domElement);

  function resize() {
    var w = container.clientWidth || 1, h = container.clientHeight || 1;
    renderer.setSize(w, h);
    camera.aspect = w / h;
    camera.updateProjectionMatrix();
  }
  window.addEventListener('resize', resize);
  resize();

  var selected = null;
  function highlight(node) {
    if (selected) selected.traverse(function (o) { if (o.isMesh && o.userData.baseColor) o.material.color.copy(o.userData.baseColor); });
    selected = node;
    if (node) node.traverse(function (o) { if (o.isMesh) o.material.color.set(0x00d2d7); });
  }

  function listComponents(root) {
    var list = document.getElementById('components');
    (annotations.components || []).forEach(function (component) {
      var item = document.createElement('div');
      item.textContent = new Array((component.level || 0) + 1).join('  ') + (component.name || '');
      item.style.paddingLeft = (16 + 12 * (component.level || 0)) + 'px';
      item.addEventListener('click', function () {
        Array.prototype.forEach.call(list.children, function (c) { c.classList.remove('selected'); });
        item.classList.add('selected');
        highlight(root.getObjectByName(String(component.name || '').split('/').pop()) || null);
      });
      list.appendChild(item);
    });
  }

  function base64ToBuffer(b64) {
    var bin = atob(b64), bytes = new Uint8Array(bin.length);
    for (var i = 0; i < bin.length; i++) bytes[i] = bin.charCodeAt(i);
    return bytes.buffer;
  }

  new THREE.GLTFLoader().parse(base64ToBuffer(text('glb-data')), '', function (gltf) {
    var root = gltf.scene;
    root.traverse(function (o) {
      if (o.isMesh) {
        o.material = new THREE.MeshStandardMaterial({ color: 0x9aa3c7, metalness: 0.2, roughness: 0.6 });
        o.userData.baseColor = o.material.color.clone();
      }
    });
    scene.add(root);
    var box = new THREE.Box3().setFromObject(root);
    var size = box.getSize(new THREE.Vector3()).length() || 1;
    var center = box.getCenter(new THREE.Vector3());
    controls.target.copy(center);
    camera.position.copy(center).add(new THREE.Vector3(size, size * 0.8, size));
    camera.near = size / 1000;
    camera.far = size * 100;
    camera.updateProjectionMatrix();
    listComponents(root);
    status.textContent = (annotations.statistics ? annotations.statistics.visibleComponents + ' componentes' : '');
  }, function (error) {
    status.textContent = 'No se pudo leer el modelo: ' + error;
  });

  (function loop() {
    requestAnimationFrame(loop);
    controls.update();
    renderer.render(scene, camera);
  })();
})();
