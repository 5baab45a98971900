shader_set(sh_glow);
