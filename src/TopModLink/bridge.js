// TopMod Rhino Link bridge, inlined into the page by the plug-in. The page talks to Rhino by
// navigating to topmod:VERB?JSON, which the plug-in's view catches; Rhino answers a pull by
// calling TopModRhino.receive, which hands {version, kind, obj} on to the page as the
// "topmodrhino" event.
(function () {
  var version = 0;
  function send(verb, msg) {
    window.location.href = "topmod:" + verb + "?" + encodeURIComponent(JSON.stringify(msg));
  }
  window.TopModRhino = {
    push: function (obj, mode) { send("push", { obj: obj, mode: mode || "nurbs" }); },
    fab: function (on, mode, loops, net) {
      send("fab", { on: !!on, mode: mode || null, loops: loops || [], net: net || null });
    },
    receive: function (msg) {
      version = msg.version;
      window.dispatchEvent(new CustomEvent("topmodrhino",
        { detail: { version: msg.version, kind: msg.kind, obj: msg.obj } }));
    }
  };
  setInterval(function () { send("pull", { since: version }); }, 1000);
})();
