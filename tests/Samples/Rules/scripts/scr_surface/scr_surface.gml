var surf = surface_create(8, 8);
surface_set_target(surf);
function maybe(_surf, _on) {
	if (_on) surface_set_target(_surf);
}
