shader_type canvas_item;

uniform sampler2D landscape : source_color;

void fragment() {
	COLOR = texture(landscape, UV);
}
