function build(_vb, _fmt) {
	vertex_position(_vb, 0, 0);
	vertex_begin(_vb, _fmt);
}
